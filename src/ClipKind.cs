namespace CopyHotKey;

public enum ClipKind
{
    Text,
    Html,
    Rtf,
    Image,
    Files
}
