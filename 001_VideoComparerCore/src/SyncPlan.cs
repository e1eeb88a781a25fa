/*
 * Holds the state of a two-branch synchronization in public fields: two VideoFileIndex slots,
 * optional TimeMapper groups and DualFrameHolder tracks, eight SequenceBuffer slots, and counters,
 * limits and flags. It owns the groups, tracks and sequence buffers. Disposal releases them and
 * then drops the references.
 */
using System;
using VideoComparerCore;

class SyncPlan : IDisposable
{
    public bool IsBusy;
    public VideoFileIndex[] Branches;
    public TimeMapper[] Groups;
    public int CurrentIndex;
    public int Step;

    public DualFrameHolder[] Tracks;
    public SequenceBuffer[] Sequences;

    public double MinDelta;
    public bool IsAdjusted;
    public double MaxDelta;
    public double ScoreLimit;
    public int Counter;
    public bool IsLocked;
    public bool IsPaused;
    public bool IsFlushed;
    public int SelectedOffset;
    public int PreviousIndex;
    public bool IsRunning;
    public double Scale;
    public VideoFileIndex Selected;

    public SyncPlan()
    {
        IsBusy = false;
        // One slot per compared branch, filled in later by other code.
        Branches = new VideoFileIndex[2];
        Groups = null;
        Tracks = null;
        Counter = 0;
        MinDelta = -1;
        MaxDelta = -1;
        ScoreLimit = -1;
        CurrentIndex = 0;
        Step = 1;
        IsLocked = false;
        IsPaused = false;
        IsAdjusted = false;
        IsFlushed = false;
        SelectedOffset = -1;
        PreviousIndex = -1;
        IsRunning = false;
        Scale = 1;
        Selected = null;

        // Four buffers per branch: slot branch*4 plus 0 to 3 holds GrayPairing, DisplayBefore,
        // DisplayPairing and DisplayAfter, so branch 1's DisplayPairing sits in slot 6.
        Sequences = new SequenceBuffer[8];
        for (int index = 0; index < 2; ++index)
        {
            Sequences[index * 4] = new SequenceBuffer(SequenceType.GrayPairing, index);
            Sequences[index * 4 + 1] = new SequenceBuffer(SequenceType.DisplayBefore, index);
            Sequences[index * 4 + 2] = new SequenceBuffer(SequenceType.DisplayPairing, index);
            Sequences[index * 4 + 3] = new SequenceBuffer(SequenceType.DisplayAfter, index);
        }
    }

    private void Clean()
    {
        Branches = null;

        ClearGroups();
        ClearTracks();
    }

    /// <summary>
    /// Disposes each non-null mapper and then nulls the array, so a second call finds null and does
    /// nothing.
    /// </summary>
    public void ClearGroups()
    {
        if (Groups != null)
        {
            for (int pos = 0; pos < Groups.Length; pos++)
            {
                if (Groups[pos] != null)
                {
                    Groups[pos].Dispose();
                }
            }
            Groups = null;
        }
    }

    /// <summary>
    /// Besides the tracks, this also disposes and drops all eight sequence buffers, so FindSequence
    /// cannot be used afterwards until Sequences is assigned again.
    /// </summary>
    public void ClearTracks()
    {
        if (Tracks != null)
        {
            for (int pos = 0; pos < Tracks.Length; pos++)
            {
                if (Tracks[pos] != null)
                {
                    Tracks[pos].Dispose();
                }
            }
            Tracks = null;
        }

        if (Sequences != null)
        {
            for (int pos = 0; pos < Sequences.Length; pos++)
            {
                if (Sequences[pos] != null)
                {
                    Sequences[pos].Dispose();
                }
            }
            Sequences = null;
        }
    }

    /// <summary>
    /// Matches on each SequenceBuffer's Branch, not on the slot. Returns null when nothing matches.
    /// </summary>
    public SequenceBuffer FindSequence(SequenceType seqType, int index)
    {
        // Precondition: Sequences is not null, which no longer holds after ClearTracks or Dispose.
        SequenceBuffer[] sequences = Sequences;
        for (int i = 0; i < sequences.Length; ++i)
        {
            if (sequences[i] != null && sequences[i].Branch == index && sequences[i].Kind == seqType)
            {
                return sequences[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Only the disposing path releases anything; it runs the same steps as Clean.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Branches = null;

            ClearGroups();
            ClearTracks();
        }
    }

    public void Dispose()
    {
        Dispose(true);

        GC.SuppressFinalize(this);
    }
}
