/*
 * Immutable positional record for one stored entry; HTML, RTF, PNG image and file list default to
 * null.
 */
namespace CopyHotKey;

/// <summary>
/// Record equality compares every member, but the byte and string arrays compare by reference, not
/// content.
/// </summary>
public record ClipItem(
    long Id,
    DateTimeOffset Timestamp,
    ClipKind Kind,
    string Text,
    string SourceExe,
    string Hash,
    string? Html = null,
    string? Rtf = null,
    byte[]? ImagePng = null,
    string[]? Files = null,
    bool IsSessionOnly = false);
