namespace Cyriren.SearchEngine.Internals;

/// <summary>
/// Separator sets for string.Split. Punctuation holds the white-space characters too.
/// </summary>
internal static class Separators
{
    public static readonly char[] Spaces = [' ', '\t', '\r', '\n'];

    public static readonly char[] Punctuation =
        [.. Spaces, '.', ',', ';', ':', '!', '?', '-', '(', ')', '[', ']', '{', '}', '"', '\'', '/', '\\', '|'];
}
