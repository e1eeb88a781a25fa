/*
 * Keeps the metadata of one video file and its array of key entries, moves both to and from a
 * VcCacheFile, where entries are stored as delta arrays, and fills a VcFileReport. The runtime
 * type of Entries follows two flags: PositionKey when neither UseAccurateTimeStamp nor MustUsePos
 * is set, TimedPositionKey for accurate time stamps only, TimestampKey for positions only, and
 * ExtendedPositionKey for both. CastEntries recovers typed views from those flags.
 * BuildDiffTimestamps and ApplyDiffTimestamps use the views to encode and decode. SaveToCacheFile
 * and LoadFromCacheFile run them on the time stamp arrays first and the position arrays second.
 */
#define TRACE

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using VideoComparerCore;

class VideoFileIndex : IDisposable
{
    public bool IsReady;
    public bool IsComplete;
    public bool IsValid;
    public bool IsModified;
    public int ReferenceIndex;
    public string FilePath;
    public bool IsPending;
    public bool IsCached;
    public long FrameCount;
    public bool IsSaved;
    /// <summary>
    /// The element type depends on UseAccurateTimeStamp and MustUsePos, so code reading typed
    /// fields must go through CastEntries with the same flag values.
    /// </summary>
    public PositionKey[] Entries;
    public ReadKfsStatus ReadStatus;
    public ReadKfsStatus KfsReadStatus;
    public bool KfCleanedOnBorder;
    public bool UseAccurateTimeStamp;
    public bool MustUsePos;
    public int KfPeriodLowDetectedMs;
    public int KfPeriodHighDetectedMs;
    public int TimeBaseNum;
    public int TimeBaseDen;
    public double FrameRate;
    public long DurationMs;
    public long StartTimeMs;
    public Size SizeImage;
    public List<ReportSlot> SubItems;
    public bool IsDirty;
    public int Revision;
    public VcFileReport FileReport;
    public bool IsAttached;
    public VcCacheFile CacheFile;
    public bool IsLoading;
    public VideoFileIndex Parent;
    public uint HeaderCrcVersion;
    public uint HeaderCrc;
    public bool[] Flags;
    public bool IsEnabled;
    public List<VideoFileIndex> Children;
    public VideoFileIndex Sibling;
    public VideoFileIndex Next;
    public bool IsSaveNeeded;
    /// <summary>
    /// Never lowered by a load: LoadFromCacheFile keeps the larger of this value and the cache's
    /// version.
    /// </summary>
    public uint CacheFileVersion;
    public ReportStatus CurrentReportStatus;
    public ulong DiskFileIdLow;
    public ulong DiskFileIdHigh;
    public long FileLength;
    public DateTime LastWriteTime;
    public uint CodecFourCc;
    public BranchReadStatus BranchStatus;

    public VideoFileIndex() {
        IsReady = false;
        IsComplete = false;
        FilePath = null;
        FrameCount = 0;
        Entries = null;
        TimeBaseNum = 0;
        TimeBaseDen = 0;
        FrameRate = 0;
        DurationMs = 0;
        IsModified = false;
        ReferenceIndex = -1;
        SubItems = new List<ReportSlot>();
        KfCleanedOnBorder = false;
        UseAccurateTimeStamp = false;
        MustUsePos = false;
        IsPending = false;
        StartTimeMs = 0;
        IsSaved = false;
        FileReport = null;
        CacheFile = null;
        IsCached = false;
        IsValid = false;
        KfPeriodLowDetectedMs = 0;
        KfPeriodHighDetectedMs = 0;
        Children = new List<VideoFileIndex>();
        Next = null;
        Parent = null;
        HeaderCrc = 0;
        IsLoading = false;
        IsDirty = false;
        Flags = null;
        IsEnabled = false;
        HeaderCrcVersion = 0;
        IsSaveNeeded = false;
        DiskFileIdLow = 0;
        DiskFileIdHigh = 0;
        FileLength = 0;
        LastWriteTime = DateTime.Now;
        CodecFourCc = 0;
        CacheFileVersion = 0;
        CurrentReportStatus = ReportStatus.Pending;
        BranchStatus = BranchReadStatus.Synchronous;
        IsAttached = false;
        Revision = 0;
        Sibling = null;
    }

    /// <summary>
    /// Releases everything the index owns; afterwards SubItems and Children are null, so nothing
    /// may add to them after Dispose.
    /// </summary>
    private void DisposeData() {

        DisposeEntries(ref Entries);

        if (SubItems != null) {
            for (int iItem = 0; iItem < SubItems.Count; ++iItem) {

                if (SubItems[iItem] != null) {

                    // FreeBuffers is called on each sub-item before it is disposed.
                    SubItems[iItem].FreeBuffers();

                    SubItems[iItem].Dispose();
                }
            }
            SubItems = null;
        }

        IsComplete = false;

        Flags = null;

        Children = null;
    }

    /// <summary>
    /// Static and by ref, so the caller's own field or local is set to null; elements that do not
    /// implement IDisposable are simply dropped with the array.
    /// </summary>
    public static void DisposeEntries(ref PositionKey[] entries) {

        if (entries != null) {
            for (int iEntry = 0; iEntry < entries.Length; ++iEntry) {

                if (entries[iEntry] != null) {

                    IDisposable disposable = entries[iEntry] as IDisposable;
                    if (disposable != null) {
                        disposable.Dispose();
                    }
                }
            }
            entries = null;
        }
    }

    /// <summary>
    /// Deep copy of the entries and the two flags that shape them: each element becomes a new
    /// object of the type the flags select. When the source has no entries it returns false before
    /// anything in this index changes.
    /// </summary>
    public bool CopyFrom(VideoFileIndex source) {

        if (source.Entries == null) {
            return false;
        }

        DisposeEntries(ref Entries);

        // The flags must be copied before CastEntries, which reads this instance's flags;
        // otherwise the source array would be viewed under this index's old configuration.
        UseAccurateTimeStamp = source.UseAccurateTimeStamp;
        MustUsePos = source.MustUsePos;

        TimedPositionKey[] timedEntries = null;
        TimestampKey[] timestampEntries = null;
        ExtendedPositionKey[] extendedEntries = null;
        CastEntries(source.Entries, ref timedEntries, ref timestampEntries, ref extendedEntries);

        // The extended view is tested first because, with both flags set, CastEntries also returns
        // the same array as TimedPositionKey[]; testing the timed view first would copy only
        // Index, Position and Offset.
        if (extendedEntries != null) {
            ExtendedPositionKey[] extendedCopies = new ExtendedPositionKey[source.Entries.Length];
            for (int iEntry = 0; iEntry < source.Entries.Length; ++iEntry) {
                extendedCopies[iEntry] = new ExtendedPositionKey();
                extendedCopies[iEntry].CopyFrom(extendedEntries[iEntry]);
            }
            Entries = extendedCopies;
        } else if (timestampEntries != null) {
            TimestampKey[] timestampCopies = new TimestampKey[source.Entries.Length];
            for (int iEntry = 0; iEntry < source.Entries.Length; ++iEntry) {
                timestampCopies[iEntry] = new TimestampKey();
                timestampCopies[iEntry].Index = timestampEntries[iEntry].Index;
                timestampCopies[iEntry].Position = timestampEntries[iEntry].Position;
                timestampCopies[iEntry].Timestamp = timestampEntries[iEntry].Timestamp;
            }
            Entries = timestampCopies;
        } else if (timedEntries != null) {
            TimedPositionKey[] timedCopies = new TimedPositionKey[source.Entries.Length];
            for (int iEntry = 0; iEntry < source.Entries.Length; ++iEntry) {
                timedCopies[iEntry] = new TimedPositionKey();
                timedCopies[iEntry].Index = timedEntries[iEntry].Index;
                timedCopies[iEntry].Position = timedEntries[iEntry].Position;
                timedCopies[iEntry].Offset = timedEntries[iEntry].Offset;
            }
            Entries = timedCopies;
        } else {
            // Fallback when no typed view was produced, including when the flags are set but the
            // cast failed: only Index and Position are copied.
            Entries = new PositionKey[source.Entries.Length];
            for (int iEntry = 0; iEntry < source.Entries.Length; ++iEntry) {
                Entries[iEntry] = new PositionKey();
                Entries[iEntry].Index = source.Entries[iEntry].Index;
                Entries[iEntry].Position = source.Entries[iEntry].Position;
            }
        }
        return true;
    }

    /// <summary>
    /// Statuses other than Valid and Pending only move CurrentReportStatus upward in enum order, so
    /// a lower status reported after a higher one is ignored.
    /// </summary>
    public void SetReportStatus(ReportStatus reportStatus) {
        switch (reportStatus) {

            case ReportStatus.Valid:
            case ReportStatus.Pending:
                // Force the change in either direction
                CurrentReportStatus = reportStatus;
                break;

            default:
                if (reportStatus > CurrentReportStatus) {
                    CurrentReportStatus = reportStatus;
                }
                break;
        }
    }

    /// <summary>
    /// Precondition: CacheFile is set. Header fields are written first, then the time stamp deltas,
    /// then the position deltas when MustUsePos is set. If a delta build fails, it returns false
    /// with the header already written and that delta pair left as it was in the cache.
    /// </summary>
    public bool SaveToCacheFile() {

      CacheFile.Name = Path.GetFileName(FilePath);
      CacheFile.Length = FileLength;
      CacheFile.LastWriteTime = LastWriteTime;

      CacheFile.TimeBaseNum = TimeBaseNum;
      CacheFile.TimeBaseDen = TimeBaseDen;
      CacheFile.UseAccurateTimeStamp = UseAccurateTimeStamp;
      CacheFile.readKfsStatus = KfsReadStatus;

      // Each save stamps the current local time as the scan time.
      CacheFile.LastVcScanTime = System.DateTime.Now;
      CacheFile.MustUsePos = MustUsePos;

      CacheFile.VcCacheFileVersion = CacheFileVersion;
      CacheFile.SizeImage = SizeImage;
      CacheFile.CodecFOURCC = CodecFourCc;

      CacheFile.FrameRate = FrameRate;
      CacheFile.DurationMs = DurationMs;
      CacheFile.StartTimeMs = StartTimeMs;

      CacheFile.FrameCount = FrameCount;
      CacheFile.HeaderCrc = HeaderCrc;
      CacheFile.HCrcVersion = HeaderCrcVersion;

      CacheFile.reportStatus = CurrentReportStatus;

      CacheFile.KfPeriodLowDetectedMs = KfPeriodLowDetectedMs;
      CacheFile.KfPeriodHighDetectedMs = KfPeriodHighDetectedMs;
      CacheFile.KfCleanedOnBorder = KfCleanedOnBorder;

      // The single disk file id is wrapped in a one-item list, the form AddDiskFileId takes.
      VcDiskFileId vcDiskFileId = new VcDiskFileId(DiskFileIdLow, DiskFileIdHigh);
      List<VcDiskFileId> vcDiskFileIdList = new List<VcDiskFileId>();
      vcDiskFileIdList.Add(vcDiskFileId);
      CacheFile.AddDiskFileId(vcDiskFileIdList);

      IDisposable disposable = vcDiskFileId as IDisposable;
      if (disposable != null)
      {
          disposable.Dispose();
      }

      VcCacheFile vcCacheFile = CacheFile;

      // The locals start as the cache's current arrays, but BuildDiffTimestamps sets its ref
      // outputs to null first, so the old contents never feed the new arrays.
      int[] diffKfTimeStamp = vcCacheFile.ArnDiffKfTimeStamp;
      int[] diffAccurateTimeStamp = vcCacheFile.ArnDiffAccurateTimeStamp;

      if (!BuildDiffTimestamps(Entries, false, ref diffKfTimeStamp, ref diffAccurateTimeStamp))
      {
          return false;
      }
      CacheFile.ArnDiffKfTimeStamp = diffKfTimeStamp;
      CacheFile.ArnDiffAccurateTimeStamp = diffAccurateTimeStamp;

      // Position deltas are written only for MustUsePos indexes, and LoadFromCacheFile reads them
      // back under the same condition.
      if (MustUsePos) {
          vcCacheFile = CacheFile;
          int[] diffKfPos = vcCacheFile.ArnDiffKfPos;
          int[] diffAccuratePos = vcCacheFile.ArnDiffAccuratePos;

          if (!BuildDiffTimestamps(Entries, true, ref diffKfPos, ref diffAccuratePos)) {
              return false;
          }
          CacheFile.ArnDiffKfPos = diffKfPos;
          CacheFile.ArnDiffAccuratePos = diffAccuratePos;
      }
      return true;
    }

    /// <summary>
    /// Precondition: CacheFile is set. Basic fields are always copied. It returns false when the
    /// time base is not positive, and in that case the fields already copied stay and Entries is
    /// untouched.
    /// </summary>
    public bool LoadFromCacheFile() {

      VcCacheFile vcCacheFile = CacheFile;

      TimeBaseNum = vcCacheFile.TimeBaseNum;
      TimeBaseDen = vcCacheFile.TimeBaseDen;
      KfsReadStatus = vcCacheFile.readKfsStatus;

      UseAccurateTimeStamp = vcCacheFile.UseAccurateTimeStamp;
      MustUsePos = vcCacheFile.MustUsePos;

      SizeImage = vcCacheFile.SizeImage;
      CodecFourCc = vcCacheFile.CodecFOURCC;
      FileLength = vcCacheFile.Length;
      LastWriteTime = vcCacheFile.LastWriteTime;

      // The remaining header fields are read only from caches at or above this version; for older
      // caches the current values stay.
      if (vcCacheFile.VcCacheFileVersion >= 1052676u) {

        FrameRate = vcCacheFile.FrameRate;
        DurationMs = vcCacheFile.DurationMs;
        StartTimeMs = vcCacheFile.StartTimeMs;
        FrameCount = vcCacheFile.FrameCount;

        KfPeriodLowDetectedMs = vcCacheFile.KfPeriodLowDetectedMs;
        KfPeriodHighDetectedMs = vcCacheFile.KfPeriodHighDetectedMs;
        KfCleanedOnBorder = vcCacheFile.KfCleanedOnBorder;

        // A status already at ErrorUnknow or above is kept instead of being replaced by the cached
        // one.
        if (CurrentReportStatus < ReportStatus.ErrorUnknow) {
          CurrentReportStatus = vcCacheFile.reportStatus;
        }

        // The cached CRC is taken when none is held yet or when its version is newer; an equal or
        // older version is ignored.
        if (HeaderCrcVersion == 0 || HeaderCrcVersion < vcCacheFile.HCrcVersion) {

          HeaderCrc = vcCacheFile.HeaderCrc;
          HeaderCrcVersion = vcCacheFile.HCrcVersion;
        }
      }
      CacheFileVersion = Math.Max(CacheFileVersion, vcCacheFile.VcCacheFileVersion);

      // Each Index is derived by dividing by TimeBaseDen, so entries are rebuilt only when both
      // parts of the time base are positive.
      if (TimeBaseNum > 0 && TimeBaseDen > 0) {

        if (!ApplyDiffTimestamps(ref Entries,
              false, CacheFile.ArnDiffKfTimeStamp, CacheFile.ArnDiffAccurateTimeStamp)) {

          return false;
        }

        // Order matters: the position pass fills fields of the entries that the time stamp pass
        // just allocated.
        if (MustUsePos) {
          if (!ApplyDiffTimestamps(ref Entries,
            true, CacheFile.ArnDiffKfPos, CacheFile.ArnDiffAccuratePos)) {

            return false;
          }
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns typed views of the same array, not copies. All three outputs start null, and each is
    /// set only when its flags ask for it and the array's runtime type matches. With both flags
    /// set, timedEntries and extendedEntries both refer to an ExtendedPositionKey array. A mismatch
    /// is logged with the file name and leaves that output null.
    /// </summary>
    public void CastEntries(PositionKey[] entries, ref TimedPositionKey[] timedEntries,
        ref TimestampKey[] timestampEntries, ref ExtendedPositionKey[] extendedEntries) {
        timedEntries = null;
        timestampEntries = null;
        extendedEntries = null;

        if (entries != null) {
            try {
                if (UseAccurateTimeStamp) {

                    timedEntries = entries as TimedPositionKey[];
                    if (timedEntries == null) {

                        Trace.TraceInformation("\tCastKfEntry\tRef\tfailed\t{0}", Path.GetFileName(FilePath));
                    }
                }
            } catch (Exception Exc) {

                Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 436, Exc.Message, Exc.StackTrace);
            }
            if (MustUsePos) {
                try {
                    if (!UseAccurateTimeStamp) {
                        timestampEntries = entries as TimestampKey[];
                        if (timestampEntries == null) {
                            Trace.TraceInformation("\tCastKfEntry\tPos\tfailed\t{0}", Path.GetFileName(FilePath));
                        }
                    }
                } catch (Exception Exc) {

                    Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 451, Exc.Message, Exc.StackTrace);
                }
                try {
                    if (UseAccurateTimeStamp) {
                        extendedEntries = entries as ExtendedPositionKey[];
                        if (extendedEntries == null) {

                            Trace.TraceInformation("\tCastKfEntry\tPosRef\tfailed\t{0}", Path.GetFileName(FilePath));
                        }
                    }
                } catch (Exception Exc) {

                    Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 464, Exc.Message, Exc.StackTrace);
                }
            }
        }
    }

    /// <summary>
    /// Encodes the entries as one absolute value followed by differences from the previous entry,
    /// each truncated to int; for example, positions 0, 3600, 7200 and 10800 give 0, 3600, 3600,
    /// 3600. Returns false when a typed view that the flags require is missing.
    /// </summary>
    protected bool BuildDiffTimestamps(PositionKey[] entries, bool usePositions,
            ref int[] timestampDiff, ref int[] accurateTimeStampDiff) {
      try {
            timestampDiff = null;
            accurateTimeStampDiff = null;

            // No entries encodes as two empty arrays and counts as success.
            if (entries == null) {
                timestampDiff = new int[0];
                accurateTimeStampDiff = new int[0];
                return true;
            }

            TimedPositionKey[] timedEntries = null;
            TimestampKey[] timestampEntries = null;
            ExtendedPositionKey[] extendedEntries = null;
            CastEntries(entries, ref timedEntries, ref timestampEntries, ref extendedEntries);

            if (UseAccurateTimeStamp && timedEntries == null) {
                return false;
            }
            if (MustUsePos) {
                if (timestampEntries == null && extendedEntries == null) {
                    return false;
                }
                if (UseAccurateTimeStamp && extendedEntries == null) {
                    return false;
                }
            }

            // The accurate array matches the entries in length only in accurate mode; otherwise it
            // is empty, which ApplyDiffTimestamps accepts because it compares lengths only in that
            // mode.
            timestampDiff = new int[entries.Length];
            if (UseAccurateTimeStamp) {
                accurateTimeStampDiff = new int[entries.Length];
            } else {
                accurateTimeStampDiff = new int[0];
            }

            if (entries.Length < 1) {
                return true;
            }

            // Time stamp pass: accurate mode puts Position deltas in the accurate array and Offset
            // deltas in the main one, while plain mode stores Position alone. The position pass
            // uses EndPosition and Span, or Timestamp.
            if (!usePositions) {
                if (UseAccurateTimeStamp) {
                    accurateTimeStampDiff[0] = (int)timedEntries[0].Position;
                    timestampDiff[0] = (int)timedEntries[0].Offset;
                } else {
                    timestampDiff[0] = (int)entries[0].Position;
                }
                for (int iEntry = 1; iEntry < entries.Length; ++iEntry) {
                    if (UseAccurateTimeStamp) {
                        int prevIdx = iEntry - 1;
                        accurateTimeStampDiff[iEntry] = (int)(timedEntries[iEntry].Position - timedEntries[prevIdx].Position);
                        timestampDiff[iEntry] = (int)(timedEntries[iEntry].Offset - timedEntries[prevIdx].Offset);
                    } else {
                        timestampDiff[iEntry] = (int)(entries[iEntry].Position - entries[iEntry - 1].Position);
                    }
                }
            } else {
                if (UseAccurateTimeStamp) {
                    accurateTimeStampDiff[0] = (int)extendedEntries[0].EndPosition;
                    timestampDiff[0] = (int)extendedEntries[0].Span;
                } else {
                    timestampDiff[0] = (int)timestampEntries[0].Timestamp;
                }
                for (int iEntry = 1; iEntry < entries.Length; ++iEntry) {
                    if (UseAccurateTimeStamp) {
                        int prevIdx = iEntry - 1;
                        accurateTimeStampDiff[iEntry] = (int)(extendedEntries[iEntry].EndPosition - extendedEntries[prevIdx].EndPosition);
                        timestampDiff[iEntry] = (int)(extendedEntries[iEntry].Span - extendedEntries[prevIdx].Span);
                    } else {
                        timestampDiff[iEntry] = (int)(timestampEntries[iEntry].Timestamp - timestampEntries[iEntry - 1].Timestamp);
                    }
                }
            }
            return true;
      } catch (Exception Exc) {

          // Exceptions are logged and reported as false rather than thrown.
          Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 580, Exc.Message, Exc.StackTrace);
          return false;
      }
    }

    /// <summary>
    /// Inverse of BuildDiffTimestamps: running sums rebuild the absolute values, for example 0,
    /// 3600, 3600, 3600 back to 0, 3600, 7200, 10800. The time stamp pass replaces the entries with
    /// a new array of the flag-selected type, while the position pass fills that existing array in
    /// place and so must come second.
    /// </summary>
    protected bool ApplyDiffTimestamps(ref PositionKey[] entries,
            bool usePositions, int[] timestampDiff, int[] accurateTimeStampDiff) {
      try {
            // A missing array pair leaves the entries unchanged and counts as success.
            if (timestampDiff == null || accurateTimeStampDiff == null) {
                return true;
            }

            if (UseAccurateTimeStamp && timestampDiff.Length != accurateTimeStampDiff.Length) {

                Trace.TraceInformation("\tCopyDiffKfToIndexEntry AccurateTimeStamp error\t{0}", Path.GetFileName(FilePath));
                return false;
            }

            TimedPositionKey[] timedEntries = null;
            TimestampKey[] timestampEntries = null;
            ExtendedPositionKey[] extendedEntries = null;

            // The old entries are disposed and the ref target replaced. With both flags set, the
            // new ExtendedPositionKey array also serves as the timed view, so the loop below
            // writes Position and Offset into it.
            if (!usePositions) {
                if (entries != null) {
                    DisposeEntries(ref entries);
                }
                if (!MustUsePos) {
                    if (!UseAccurateTimeStamp) {
                        entries = new PositionKey[timestampDiff.Length];
                    } else {
                        timedEntries = new TimedPositionKey[timestampDiff.Length];
                        entries = timedEntries;
                    }
                } else if (!UseAccurateTimeStamp) {
                    timestampEntries = new TimestampKey[timestampDiff.Length];
                    entries = timestampEntries;
                } else {
                    extendedEntries = new ExtendedPositionKey[timestampDiff.Length];
                    timedEntries = extendedEntries;
                    entries = extendedEntries;
                }
            } else {
                // The position pass needs entries already built by a time stamp pass under the
                // same flags, with exactly one entry per delta.
                if (entries == null || !MustUsePos) {
                    return false;
                }
                CastEntries(entries, ref timedEntries, ref timestampEntries, ref extendedEntries);

                if (UseAccurateTimeStamp && timedEntries == null) {
                    return false;
                }
                if (MustUsePos) {
                    if (timestampEntries == null && extendedEntries == null) {
                        return false;
                    }
                    if (UseAccurateTimeStamp && extendedEntries == null) {
                        return false;
                    }
                }
                if (entries.Length != timestampDiff.Length) {
                    return false;
                }
            }

            // Empty deltas succeed, leaving an empty new array in the time stamp pass or the
            // existing one in the position pass.
            if (timestampDiff.Length < 1) {
                return true;
            }

            if (!usePositions) {
                for (int iEntry = 0; iEntry < timestampDiff.Length; ++iEntry) {

                    // Allocates the proper class depending on the configuration
                    if (extendedEntries != null) {
                        extendedEntries[iEntry] = new ExtendedPositionKey();
                    } else if (timestampEntries != null) {
                        timestampEntries[iEntry] = new TimestampKey();
                    } else if (timedEntries != null) {
                        timedEntries[iEntry] = new TimedPositionKey();
                    } else {
                        entries[iEntry] = new PositionKey();
                    }

                    if (iEntry == 0) {
                        if (UseAccurateTimeStamp) {
                            timedEntries[0].Position = accurateTimeStampDiff[0];
                            timedEntries[0].Offset = timestampDiff[0];
                        } else {
                            entries[0].Position = timestampDiff[0];
                        }
                    } else if (UseAccurateTimeStamp) {
                        int prevIdx = iEntry - 1;
                        timedEntries[iEntry].Position = accurateTimeStampDiff[iEntry] + timedEntries[prevIdx].Position;
                        timedEntries[iEntry].Offset = timestampDiff[iEntry] + timedEntries[prevIdx].Offset;
                    } else {
                        entries[iEntry].Position = timestampDiff[iEntry] + entries[iEntry - 1].Position;
                    }

                    PositionKey entry = entries[iEntry];
                    // Index comes from the rebuilt Position through the time base and is truncated
                    // to int; with TimeBaseNum 1, TimeBaseDen 90000 and Position 180000 it is 1 ×
                    // 180000 × 1000 / 90000 = 2000.
                    entry.Index = (int)(TimeBaseNum * entry.Position * 1000L / TimeBaseDen);
                }
            } else {
                // No allocation here: the elements created by the earlier time stamp pass are
                // updated in place.
                for (int iEntry = 0; iEntry < timestampDiff.Length; ++iEntry) {

                    if (iEntry == 0) {
                        if (UseAccurateTimeStamp) {
                            extendedEntries[0].EndPosition = accurateTimeStampDiff[0];
                            extendedEntries[0].Span = timestampDiff[0];
                        } else {
                            timestampEntries[0].Timestamp = timestampDiff[0];
                        }
                    } else if (UseAccurateTimeStamp) {
                        int prevIdx = iEntry - 1;
                        extendedEntries[iEntry].EndPosition = accurateTimeStampDiff[iEntry] + extendedEntries[prevIdx].EndPosition;
                        extendedEntries[iEntry].Span = timestampDiff[iEntry] + extendedEntries[prevIdx].Span;
                    } else {
                        timestampEntries[iEntry].Timestamp = timestampDiff[iEntry] + timestampEntries[iEntry - 1].Timestamp;
                    }
                }
            }
            return true;
      } catch (Exception Exc) {

          // Any exception, including a division by a zero TimeBaseDen, is logged and returned as
          // false.
          Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", 738, Exc.Message, Exc.StackTrace);
          return false;
      }
    }

    /// <summary>
    /// Only the disposing path releases the entries and sub-items.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            DisposeData();
        }
    }

    public void Dispose() {
        Dispose(true);

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Fills the file's VcFileReport from the index; with UseStrictMode the name shown is
    /// SourceName instead of the file's own.
    /// </summary>
    public bool Save(bool UseStrictMode, string SourceName) {
        // Precondition: FileReport is set; its fields are overwritten and true is returned in
        // every case.
        VcFileReport report = FileReport;

        report.strFullFileName = FilePath;
        report.FileName = UseStrictMode ? SourceName : Path.GetFileName(FilePath);
        report.Path = Path.GetDirectoryName(FilePath);
        // The dot is stripped and the extension lower-cased, so ".MP4" becomes "mp4".
        report.Extension = Path.GetExtension(FilePath).TrimStart('.').ToLower();
        report.nFileSize = FileLength;
        // Rounds up to whole kilobytes: 0 bytes show 0 KB, 1 byte shows 1 KB and 1025 bytes show 2
        // KB.
        report.FileSize = string.Format("{0:N0} KB", (FileLength + 1023) / 1024);
        report.dateTimeLastWrite = LastWriteTime;
        // "g" is the current culture's short date and time pattern.
        report.FileDateTime = LastWriteTime.ToString("g");
        report.nDurationMs = DurationMs;
        report.Duration = TimeSpan.FromMilliseconds(DurationMs).ToString(@"h\:mm\:ss");
        report.VideoWidth = SizeImage.Width;
        report.VideoHeight = SizeImage.Height;
        report.nFourCC = CodecFourCc;
        // The four-character code is unpacked lowest byte first, and NUL or space padding is
        // trimmed from both ends.
        report.Codec = new string(new char[] { (char)(CodecFourCc & 0xFF), (char)((CodecFourCc >> 8) & 0xFF), (char)((CodecFourCc >> 16) & 0xFF), (char)(CodecFourCc >> 24) }).Trim('\0', ' ');

        // Bits per millisecond are kbit/s.
        report.nBitratevalue = (DurationMs > 0) ? (int)(FileLength * 8 / DurationMs) : 0;
        // For 1,000,000 bytes over 8000 ms the value is 8,000,000 / 8000 = 1000, shown as "1000
        // kbps"; a zero duration shows "0 kbps".
        report.Bitrate = string.Format("{0} kbps", report.nBitratevalue);
        report.reportStatus = CurrentReportStatus;
        // Is -1 when no cache file is attached.
        report.nFileIndex = (CacheFile != null) ? CacheFile.nFileIndex : -1;
        return true;
    }
}
