namespace HexpatSharp;

/// <summary>An error in a script or in the data it reads, with the place it was found.</summary>
public sealed class HexpatException : Exception
{
    public int Line { get; }
    public int Column { get; }
    public string PlainMessage { get; }

    /// <summary>An error at <paramref name="line"/> and <paramref name="column"/>; line 0 means the place is not known here.</summary>
    public HexpatException(string message, int line, int column) : base(message)
    {
        PlainMessage = message;
        Line = line;
        Column = column;
    }

    /// <summary>The message, after the line and column where they are known.</summary>
    public override string Message => Line <= 0 ? PlainMessage
        : Column > 0 ? $"line {Line}, column {Column}: {PlainMessage}" : $"line {Line}: {PlainMessage}";
}
