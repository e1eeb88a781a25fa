/// <summary>
/// Four integers for start, length, step and count, each starting at zero.
/// </summary>
internal class SpanSettings
{
    public int Start;

    public int Length;

    public int Step;

    public int Count;

    public SpanSettings()
    {
        Count = 0;
        Step = 0;
        Length = 0;
        Start = 0;
    }
}
