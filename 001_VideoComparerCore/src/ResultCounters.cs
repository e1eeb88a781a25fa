/// <summary>
/// Holds low, high and total counts, an int array of values and a pending count. CopyFrom shares
/// the source's Values array rather than duplicating it. Clear drops that array reference and
/// resets Pending but leaves Low, High and Total unchanged, and Dispose does no work.
/// </summary>
internal class ResultCounters : System.IDisposable {
    public int Low;
    public int High;
    public int Total;
    public int[] Values;
    public int Pending;
    
    public ResultCounters() {
        this.Low = 0;
        this.High = 0;
        this.Total = 0;
        this.Values = null;
        this.Pending = 0;
    }
    public void CopyFrom(ResultCounters source) {
        this.Low = source.Low;
        this.High = source.High;
        this.Total = source.Total;
        this.Values = source.Values;
        this.Pending = source.Pending;
    }
    public void Clear() {
        if (this.Values != null) {
            this.Values = null;
        }
        this.Values = null;
        this.Pending = 0;
    }
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
    }
    public void Dispose() {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
}
