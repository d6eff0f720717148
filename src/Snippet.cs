namespace CopyHotKey;

public record Snippet(string Title, string Text);
