namespace System.Runtime.CompilerServices;

/// <summary>
/// net48 lacks this marker type; the compiler needs it for records and init accessors.
/// </summary>
internal static class IsExternalInit
{
}
