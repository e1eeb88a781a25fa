/*
 * Indexes phase-correlation buffers; Count (6) is one past Window at 5.
 */
namespace VideoComparerCore
{
    public enum BufferPhaseCorr
    {
        Count = 6,
        Window = 5,
        PhaseCorr = 4,
        Fft1 = 3,
        Fft0 = 2,
        Temp1 = 1,
        Temp0 = 0
    }
}
