/*
 * Holds two native pointers, two strings and status flags alongside the check state and icon index
 * inherited from TreeNodeTag, so it can serve as a tree node's Tag. Disposing clears only the two
 * strings.
 */
using System;

internal unsafe class NativeResourceHolder : TreeNodeTag, IDisposable
{
    public NativeItem* NativeBuffer;
    public bool IsLocked;
    public MemoryBlock8C* SecondaryBuffer;
    public bool IsActive;
    public string PrimaryText;
    public string SecondaryText;
    public bool IsEnabled;
    public bool IsReady;

    public NativeResourceHolder()
    {
        NativeBuffer = null;
        SecondaryBuffer = null;
        IsActive = false;
        PrimaryText = null;
        SecondaryText = null;
        IsEnabled = false;
        IsReady = false;
        IsLocked = false;
    }

    private void ReleaseTexts()
    {
        PrimaryText = null;
        SecondaryText = null;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            ReleaseTexts();
        }
    }

    /// <summary>
    /// Runs the managed cleanup path and suppresses finalization.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
