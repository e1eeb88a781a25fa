/*
 * Builds side-by-side comparison data for a pair of videos from a SyncPlan. ComparePair fills both
 * sides' VcDataBase entries from the plan's file indexes and similarity. It then hands both sides
 * one shared VcSequenceSync. Through LoadSequence, it appends each side's display-before, pairing
 * and display-after frames, in that order, into that side's bitmap-info array.
 * SynchronizeSequences runs between the before and after loads, so the pairing frames follow the
 * before-frames and the sync range is measured from the first pairing frame. After a successful
 * run the plan's display sequences are disposed and their slots cleared.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Resources;
using System.Management;

//---------------------------------------------------------------------------
internal partial class VideoPairProcessor : IDisposable
{
    public int BatchSize
    {
        get
        {
            return batchSize;
        }
        set
        {
            batchSize = value;
        }
    }

    public bool AllowPartial
    {

        // The getter and setter marshal the flag as a single byte when called through interop.
        [return : MarshalAs(UnmanagedType.U1)]
        get
        {
            return allowPartial;
        }

        [param : MarshalAs(UnmanagedType.U1)]
        set
        {
            allowPartial = value;
        }
    }

    public VideoPairProcessor()
    {
        // The default batch size is ten, and partial results stay off until AllowPartial is set.
        batchSize = 0xA;
        allowPartial = false;
    }

    // ---------------
    [return : MarshalAs(UnmanagedType.U1)]
    public bool ComparePair(SyncPlan plan, VideoComparerCore.VcDataPair pair)
    {
        try
        {
            // A missing plan, sequence list or pair makes the call return false without touching
            // the pair.
            if ((plan != null) && (plan.Sequences != null) && (pair != null))
            {
                VideoComparerCore.VcSequenceSync sync = new VideoComparerCore.VcSequenceSync();
                VideoComparerCore.VcDataBase[] dataBases = pair.arVcDataBase;
                int count = dataBases.Length;
                // Only a pair of exactly two data bases is handled, and the plan's branches and
                // the new sync object must each have a slot per side; otherwise false is returned.
                if ((plan.Branches.Length >= count) && (sync.arVcSequenceDispBimap.Length >= count) && (dataBases != null) && (count == 2))
                {
                    int side = 0;
                    while (side < 2)
                    {
                        this.CopyStreamData(plan.Branches[side], pair.arVcDataBase[side]);
                        pair.arVcDataBase[side].vcDataPairRef = pair;
                        pair.arVcDataBase[side].vcFileReport = plan.Branches[side].FileReport;
                        // Both sides get the same similarity text, MaxDelta as a rounded percent:
                        // 0.876 gives "88%".
                        pair.arVcDataBase[side].Similarity = string.Format("{0}%", (int)Math.Round(plan.MaxDelta * 100));
                        dataBases = pair.arVcDataBase;
                        dataBases[side].dSimilarityValue = plan.MaxDelta;
                        // Both sides share the one sync object, while each gets its own display
                        // bitmap, which is also exposed as its Delay.
                        dataBases[side].ImageSequence = sync;
                        sync.arVcSequenceDispBimap[side] = new VideoComparerCore.VcSequenceDispBimap();
                        pair.arVcDataBase[side].Delay = sync.arVcSequenceDispBimap[side];
                        side++;
                    }
                    sync.nImageDelayIndex = 0;
                    int beforeSide = 0;
                    while (beforeSide < 2)
                    {
                        // Before-frames are loaded first so they occupy the start of each side's
                        // bitmap-info array.
                        SequenceBuffer before = plan.FindSequence(VideoComparerCore.SequenceType.DisplayBefore, beforeSide);
                        this.LoadSequence(before, beforeSide, sync);
                        // The delay index ends as side 0's before-frame count minus side 1's: with
                        // 5 and 3 frames it ends at 2, with 3 and 5 at -2.
                        int sign = 1;
                        if (beforeSide != 0)
                        {
                            sign = -sign;
                        }
                        if (before != null)
                        {
                            if (before.Frames != null)
                            {
                                sync.nImageDelayIndex = before.Frames.Length * sign + sync.nImageDelayIndex;
                                VideoComparerCore.VcSequenceDispBimap[] bitmaps = sync.arVcSequenceDispBimap;
                                if (bitmaps[beforeSide] != null)
                                {
                                    // The first synchronized index equals the before-frame count,
                                    // pointing just past those frames; Frames keeps its length
                                    // even though LoadSequence cleared each Frame.
                                    bitmaps[beforeSide].nImageFirstSynchIndex = before.Frames.Length;
                                }
                            }
                        }
                        beforeSide++;
                    }
                    VideoFileIndex[] files = new VideoFileIndex[2];
                    int fileSide = 0;
                    while (fileSide < 2)
                    {
                        files[fileSide] = plan.Branches[fileSide];
                        // When the plan is locked and this side's index is incomplete but the
                        // other side's is complete, the other index stands in for timing, and this
                        // side takes its duration and bitrate from it.
                        if (plan.IsLocked)
                        {
                            VideoFileIndex[] branches = plan.Branches;
                            if (!branches[fileSide].IsComplete)
                            {
                                VideoFileIndex other = branches[1 - fileSide];
                                if (other.IsComplete)
                                {
                                    files[fileSide] = other;
                                    pair.arVcDataBase[fileSide].nDurationMs = files[fileSide].FileReport.nDurationMs;
                                    pair.arVcDataBase[fileSide].Duration = files[fileSide].FileReport.Duration;
                                    pair.arVcDataBase[fileSide].Bitrate = files[fileSide].FileReport.Bitrate;
                                }
                            }
                        }
                        fileSide++;
                    }
                    // A failed pairing load on either side ends the call with false; the
                    // after-frames are then not loaded and the plan's sequences are not released.
                    if (!this.SynchronizeSequences(plan, sync, files))
                    {
                        return false;
                    }

                    int afterSide = 0;
                    while (afterSide < 2)
                    {
                        // After-frames are appended behind the pairing frames, so they do not
                        // shift the sync range already computed.
                        this.LoadSequence(plan.FindSequence(VideoComparerCore.SequenceType.DisplayAfter, afterSide), afterSide, sync);
                        afterSide++;
                    }
                    int sequenceIndex = 0;
                    while (sequenceIndex < plan.Sequences.Length)
                    {
                        if (plan.Sequences[sequenceIndex] != null)
                        {
                            SequenceBuffer sequence = plan.Sequences[sequenceIndex];
                            if (sequence.Frames != null)
                            {
                                // Only the three display kinds are released; sequences of any
                                // other kind stay in the plan.
                                switch (sequence.Kind)
                                {
                                    case VideoComparerCore.SequenceType.DisplayBefore:
                                    case VideoComparerCore.SequenceType.DisplayPairing:
                                    case VideoComparerCore.SequenceType.DisplayAfter:
                                        {
                                            int frameIndex = 0;
                                            while (frameIndex < plan.Sequences[sequenceIndex].Frames.Length)
                                            {
                                                if (plan.Sequences[sequenceIndex].Frames[frameIndex] != null)
                                                {
                                                    FrameSnapshot snapshot = plan.Sequences[sequenceIndex].Frames[frameIndex];
                                                    // Each snapshot is disposed after LoadSequence moved
                                                    // its Frame out; then the frame array, the sequence
                                                    // and its slot are cleared.
                                                    if (snapshot != null)
                                                        snapshot.Dispose();
                                                }
                                                frameIndex++;
                                            }
                                            plan.Sequences[sequenceIndex].Frames = null;
                                            if (sequence != null)
                                                sequence.Dispose();
                                            plan.Sequences[sequenceIndex] = null;
                                            break;
                                        }
                                }
                            }
                        }
                        sequenceIndex++;
                    }
                    return true;
                }
                return false;
            }
            return false;
        }
        catch (Exception ise)
        {
            // Any exception is traced with the fixed tag 120 and reported as false, and the pair
            // may be left partly filled.
            Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", new object[] {
                120,
                ise.Message,
                ise.StackTrace});
            return false;
        }
    }

    [return : MarshalAs(UnmanagedType.U1)]
    protected bool LoadSequence(SequenceBuffer sequence, int side, VideoComparerCore.VcSequenceSync sync)
    {
        // Returns false and adds nothing when the sequence or sync is null, when Frames is null or
        // empty, or when the side has no display bitmap yet.
        if ((sequence != null) && (sync != null))
        {
            FrameSnapshot[] frames = sequence.Frames;
            if (frames != null)
            {
                int frameCount = frames.Length;
                if (frameCount < 1)
                {
                    return false;
                }

                int offset = 0;
                VideoComparerCore.VcSequenceDispBimap[] bitmaps = sync.arVcSequenceDispBimap;
                if (bitmaps[side] == null)
                {
                    return false;
                }

                VideoComparerCore.VcSequenceDispBimap bitmap = bitmaps[side];
                if (bitmap.arVcBitmapInfo == null)
                {
                    bitmap.arVcBitmapInfo = new VideoComparerCore.VcBitmapInfo[frameCount];
                }
                else
                {
                    // Existing entries are kept and the new frames are appended: 4 entries plus 3
                    // frames resize the array to 7, with the new frames written at 4 to 6.
                    offset = bitmap.arVcBitmapInfo.Length;
                    // Расширить
                    Array.Resize<VideoComparerCore.VcBitmapInfo>(ref bitmap.arVcBitmapInfo, offset + frameCount);
                }

                //  Объединение
                for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
                {
                    sync.arVcSequenceDispBimap[side].arVcBitmapInfo[frameIndex + offset] = new VideoComparerCore.VcBitmapInfo();
                    VideoComparerCore.VcBitmapInfo info = sync.arVcSequenceDispBimap[side].arVcBitmapInfo[frameIndex + offset];
                    // The bitmap reference moves from the snapshot to the info, and the snapshot's
                    // Frame is then set to null, so the snapshot no longer holds it.
                    info.pBitmap = sequence.Frames[frameIndex].Frame;
                    FrameSnapshot snapshot = sequence.Frames[frameIndex];
                    if (snapshot.Position != null)
                    {
                        // Without a Position, the time stays at the new info's default value.
                        info.nTimeMs = snapshot.Position.Index;
                    }

                    sequence.Frames[frameIndex].Frame = null;
                }
                return true;
            }
        }

        return false;
    }

    //---------------
    protected void CopyStreamData(VideoFileIndex file, VideoComparerCore.VcDataBase dataBase)
    {
        // ComparePair calls this once per side, before it sets the reference, report, similarity
        // and delay fields on the same data base.
        dataBase.Copy(file.FileReport);
    }

    //---------------
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
    }

    #region IDisposable ;
    /// <summary>
    /// Calls the virtual Dispose(true), which does nothing in this class, and suppresses
    /// finalization.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion

    // Данные
    protected int batchSize;
    protected bool allowPartial;

    /// <summary>
    /// Appends each side's pairing frames after its before-frames and records the synchronized
    /// range of each side in ms from the file's start.
    /// </summary>
    protected bool SynchronizeSequences(SyncPlan plan, VideoComparerCore.VcSequenceSync sync, VideoFileIndex[] files)
    {
        bool loaded = true;
        for (int side = 0; side < 2; side++)
        {
            // LoadSequence is evaluated before the && so each side's pairing frames load even
            // after the other side failed; the result is false if either side failed.
            loaded = this.LoadSequence(plan.FindSequence(VideoComparerCore.SequenceType.DisplayPairing, side), side, sync) && loaded;
            VideoComparerCore.VcSequenceDispBimap bitmap = sync.arVcSequenceDispBimap[side];
            // The range is set only when there are entries past the before-frames: with
            // nImageFirstSynchIndex 5, 12 entries, times 40000 at index 5 and 46000 at index 11
            // and a start of 10000, arSyncRangeMs becomes [30000, 36000].
            if (bitmap != null && bitmap.arVcBitmapInfo != null && bitmap.arVcBitmapInfo.Length > bitmap.nImageFirstSynchIndex)
            {
                // The start comes from files, which may hold the other side's index when
                // ComparePair substituted it for an incomplete one.
                int start = (int)files[side].StartTimeMs;
                bitmap.arSyncRangeMs = new int[] { bitmap.arVcBitmapInfo[bitmap.nImageFirstSynchIndex].nTimeMs - start, bitmap.arVcBitmapInfo[bitmap.arVcBitmapInfo.Length - 1].nTimeMs - start };
            }
        }
        return loaded;
    }
}
