/*
 * Holds one slot's state: a wait kind, a list of signal events, a raw float sample pointer with
 * its scale and layout values, position counters and an array of native handles. CopyFrom always
 * copies the plain values. When asked, it also copies the signal list, generation, sample pointer
 * and handle array, so both slots then refer to the same buffers. FreeBuffers passes the sample
 * pointer and each handle to Module1.Free, while Dispose deals only with the signal list.
 */
using System;
using System.Threading;
using System.Collections.Generic;

internal class ReportSlot : IDisposable {
    public WaitState Kind;
    public List<AutoResetEvent> Signals;
    public int Capacity;
    public unsafe float* Samples;
    public double Scale;
    public int Offset;
    public int Stride;
    public int Depth;
    public int Height;
    public int Generation;
    public bool IsReady;
    public int Index;
    public int Total;
    public IntPtr[] Handles;
    public unsafe ReportSlot() {
        Kind = WaitState.eThreadIleTasksNumber;
        Signals = null;
        Capacity = 0;
        Scale = 1.0;
        Samples = null;
        Offset = 0;
        Stride = 0;
        Depth = 0;
        Height = 0;
        IsReady = false;
        Index = 0;
        Total = 0;
        Generation = 0;
        Handles = null;
    }
    /// <summary>
    /// With copyBuffers false, this slot keeps its own Signals, Generation, Samples and Handles,
    /// and only the kind, capacity, scale, layout and position values change.
    /// </summary>
    public unsafe void CopyFrom(ReportSlot source, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool copyBuffers) {
        Kind = source.Kind;
        Capacity = source.Capacity;
        Scale = source.Scale;
        Offset = source.Offset;
        Stride = source.Stride;
        Depth = source.Depth;
        Height = source.Height;
        Index = source.Index;
        Total = source.Total;
        if (copyBuffers) {
            Signals = source.Signals;
            Generation = source.Generation;
            Samples = source.Samples;
            Handles = source.Handles;
        }
    }
    public void CopyFrom(ReportSlot source) {
        CopyFrom(source, true);
    }
    /// <summary>
    /// Samples and Handles are set to null afterwards, so a second call passes nothing to
    /// Module1.Free again.
    /// </summary>
    public unsafe void FreeBuffers() {
        int index;
        if (Samples != null) {
            Module1.Free(Samples);
        }
        Samples = null;
        if (Handles != null) {
            // Handles are passed on in array order; an empty array skips the loop and is still set
            // to null.
            index = 0;
            if (0 < Handles.Length) {
                do {
                    Module1.Free(Handles[index].ToPointer());
                    index++;
                } while (index < Handles.Length);
            }
            Handles = null;
        }
        Handles = null;
    }
    /// <summary>
    /// Only the managed Signals reference is touched here, and only when disposing is true; Samples
    /// and Handles are left to FreeBuffers.
    /// </summary>
    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
        if (disposing) {
            if (Signals != null) {
                IDisposable disposable = Signals as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
            Signals = null;
        }
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
