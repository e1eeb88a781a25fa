namespace VideoComparerCore
{
    /// <summary>
    /// Sequence steps from None at 0 through GrayPairing at 4.
    /// </summary>
    public enum SequenceType
    {
        GrayPairing = 4,
        DisplayAfter = 3,
        DisplayPairing = 2,
        DisplayBefore = 1,
        None = 0
    }
}
