/*
 * Holds a weight, jagged int buckets and a block of native ulong memory, with a Ready flag that is
 * false after construction until other code sets it; Dispose drops the buckets and frees the
 * native block.
 */
using System;

class ScanBuffer : IDisposable
{
    protected double Weight;
    protected int[][] Buckets;
    protected int ElementCount;
    protected int BlockSize;
    protected unsafe ulong* NativeBuffer;
    protected bool Ready;                   // valid flag

    public unsafe ScanBuffer()
    {
        Weight = 1;
        Buckets = null;

        ElementCount = 0;
        BlockSize = 0;
        NativeBuffer = null;
        Ready = false;
    }

    #region Dispose

    protected virtual unsafe void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (Buckets != null)
            {
                for (int i = 0; i < Buckets.Length; ++i)
                {
                    if (Buckets[i] != null)
                    {
                        Buckets[i] = null;
                    }
                }
                Buckets = null;
            }

            if (NativeBuffer != null)
            {
                // Released through Module1.Free and nulled afterwards, so a second Dispose does
                // not free it again.
                Module1.Free(NativeBuffer);
            }
            NativeBuffer = null;
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion

    public bool IsReady()
    {
        return Ready;
    }
}
