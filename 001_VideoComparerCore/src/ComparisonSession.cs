using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VideoComparerCore;

// ****************************************
// ComparisonSession
// ****************************************
class ComparisonSession : IDisposable
{
	#region ===== Private IDisposable =====

	/// <summary> 
	/// Clean up the referances where needed, be sure to not dispose of resources twice 
	/// </summary> 
	public void Dispose()
	{
		// Dispose path releases the lists and lock objects; the finalizer path (disposing false)
		// touches nothing managed.
		DisposeCore(true);

		// Take this object off the Finalization queue and prevent the finalization code
		// from executing a second time
		GC.SuppressFinalize(this);
	}

	/// <summary> 
	/// Releases the held lists and objects when called by the user 
	/// </summary> 
	/// <param name="disposing">True if called by the user.</param> 
	protected virtual void DisposeCore(bool disposing)
	{
		// Only the user call releases managed members, since a finalizer may run after those
		// objects are already collected.
		if (disposing)
		{
			// If called from user code (Call to Dispose())
			// Dispose any member referances from this class
			DisposeData();
		}
	}
	#endregion

	#region ===== Public Variables =====
	public bool IsStopped;
	public object LockObject;
	public object CacheLock;
	public object ProgressLock;
	public CacheStorage Cache;
	public ScanBuffer CacheWriter;
	public List<string> SourceFolders;
	public List<string> SearchFolders;
	public int ProcessedCount;
	public int TotalCount;
	public List<string> ScannedPaths;
	public List<string> PendingPaths;
	public int ReadCount;
	public int ErrorCount;
	public int SkipCount;
	public int RetryCount;
	public List<string> CacheKeys;
	public Queue<VideoFileIndex>[] ReadQueues;
	public Queue<SyncPlan>[] ProcessQueues;
	public List<VideoFileIndex> SourceItems;
	public List<VideoFileIndex> SearchItems;
	public List<VideoFileIndex> CompletedItems;
	public List<VideoFileIndex> ReadyItems;
	public List<VcDataPair> DataPairs;
	public List<VcFileReport> FileReports;
	public List<EntryPair> Sequences;
	public List<CompareGroupSet> ColorGroups;
	public ReadStatus ReadState;
	public ProcessStatus ProcessState;
	public ReadStatus[] ReadStates;
	public ProcessStatus[] ProcessStates;
	public bool UsesSequentialIndex;
	public bool IsInitialized;
	public int ScanStep;
	public int FrameIndex;
	public int MaxFrames;
	public int ExpectedFrames;
	public int ScannedFrames;
	public int DecodedFrames;
	public int[] FrameMap;
	public int SequenceIndex;
	public bool IsPaused;
	public List<VideoFileIndex> QueuedItems;
	public int FileCount;
	public long ComparisonDoneCount;
	public long ElapsedTicks;
	public long ComparisonTotalCount;
	public int VideoDuplicatedCount;
	public int GroupDuplicatedCount;
	public int MaxReports;
	public int StandardScanCount;
	public int RequiredStandardCount;
	public int RequiredThoroughCount;
	public ScanType ScanMode;
	public bool SupportLog;
	public int SaveIntervalSeconds;
	public int ExpiryLimitSeconds;
	public double TimeRatioMax;
	public string[] SearchPaths;
	#endregion

	/// <summary>
	/// Every list ClearCaches walks must exist before ResetState runs, otherwise the first Clear
	/// call throws on null.
	/// </summary>
	public ComparisonSession()
	{
		LockObject = new object();
		ScannedPaths = new List<string>();
		PendingPaths = new List<string>();
		// SearchFolders and SourceFolders start null and are never created here, so readers must
		// check for null.
		SearchFolders = null;
		SourceFolders = null;
		SourceItems = new List<VideoFileIndex>();
		SearchItems = new List<VideoFileIndex>();
		CompletedItems = new List<VideoFileIndex>();
		DataPairs = new List<VcDataPair>();
		CacheLock = new object();
		ProgressLock = new object();
		FileReports = new List<VcFileReport>();
		ColorGroups = new List<CompareGroupSet>();
		Cache = null;
		Sequences = new List<EntryPair>();
		SupportLog = false;
		SaveIntervalSeconds = 120;
		ExpiryLimitSeconds = 86399;
		FrameMap = null;
		TimeRatioMax = 1.0d;
		QueuedItems = new List<VideoFileIndex>();

		// Seven read queues and five process queues are fixed at construction; ClearCaches empties
		// them but never resizes them.
		ReadQueues = new Queue<VideoFileIndex>[7];
		for (int i = 0; i < ReadQueues.Length; i++)
		{
			ReadQueues[i] = new Queue<VideoFileIndex>();
		}

		ProcessQueues = new Queue<SyncPlan>[5];
		for (int i = 0; i < ProcessQueues.Length; i++)
		{
			ProcessQueues[i] = new Queue<SyncPlan>();
		}

		ReadyItems = new List<VideoFileIndex>();
		ReadStates = null;
		ProcessStates = null;
		SearchPaths = null;
		CacheWriter = null;
		CacheKeys = null;

		// ResetState is the single place the counters and states get their starting values, so the
		// constructor does not repeat them.
		ResetState();
	}

	/// <summary> 
	/// Disposes the item if it supports IDisposable 
	/// </summary> 
	private static void DisposeObject(object item)
	{
		IDisposable disposable = item as IDisposable;
		if (disposable != null)
		{
			disposable.Dispose();
		}
	}

	/// <summary> 
	/// Releases all lists and lock objects 
	/// </summary> 
	private void DisposeData()
	{
		// ClearCaches runs while the lists are still set, because it dereferences them; nulling
		// them first would make it throw.
		ClearCaches(false);

		DisposeObject(ScannedPaths);
		ScannedPaths = null;
		DisposeObject(PendingPaths);
		PendingPaths = null;
		DisposeObject(SourceItems);
		SourceItems = null;
		DisposeObject(SearchItems);
		SearchItems = null;
		DisposeObject(CompletedItems);
		CompletedItems = null;
		DisposeObject(Sequences);
		Sequences = null;
		DisposeObject(ReadyItems);
		ReadyItems = null;
		DisposeObject(DataPairs);
		DataPairs = null;
		DisposeObject(FileReports);
		FileReports = null;
		DisposeObject(ColorGroups);
		ColorGroups = null;
		// A plain object lock is not IDisposable, so only the reference is dropped; other holders
		// must not use the lock after this.
		DisposeObject(LockObject);
		LockObject = null;
		DisposeObject(CacheLock);
		CacheLock = null;
		DisposeObject(ProgressLock);
		ProgressLock = null;
		FrameMap = null;
		DisposeObject(QueuedItems);
		QueuedItems = null;
	}

	/// <summary> 
	/// Clears the caches and resets all counters and states 
	/// </summary> 
	public void ResetState()
	{
		// ClearCaches(false) also drops colour groups, data pairs and file reports, so a reset
		// loses every comparison result.
		ClearCaches(false);
		IsStopped = false;
		IsInitialized = false;
		Cache = null;
		ProcessState = ProcessStatus.Init;
		ReadState = ReadStatus.Init;
		UsesSequentialIndex = false;
		ScanStep = 0;
		FrameIndex = 0;
		MaxFrames = 0;
		ExpectedFrames = 0;
		ScannedFrames = 0;
		DecodedFrames = 0;
		ProcessedCount = 0;
		TotalCount = 0;
		ReadCount = 0;
		ErrorCount = 0;
		SequenceIndex = 0;
		SkipCount = 0;
		RetryCount = 0;
		IsPaused = false;
		FileCount = 0;
		ComparisonDoneCount = 0L;
		ElapsedTicks = 0L;
		ComparisonTotalCount = 0L;
		VideoDuplicatedCount = 0;
		GroupDuplicatedCount = 0;
		MaxReports = 0;
		ScanMode = ScanType.Standard;
		StandardScanCount = 0;
		RequiredStandardCount = 0;
		RequiredThoroughCount = 0;
	}

	/// <summary> 
	/// Empties the queues and lists, when keepGroups is set the color groups, data pairs 
	/// and file reports are kept and only the group items are cleared 
	/// </summary> 
	public void ClearCaches(bool keepGroups)
	{
		// ScannedPaths and the other lists are dereferenced without null checks, so calling this
		// after Dispose throws.
		ScannedPaths.Clear();
		PendingPaths.Clear();

		for (int i = 0; i < Sequences.Count; i++)
		{
			DisposeObject(Sequences[i]);
		}
		Sequences.Clear();

		for (int i = 0; i < ReadQueues.Length; i++)
		{
			ReadQueues[i].Clear();
		}

		for (int i = 0; i < ProcessQueues.Length; i++)
		{
			// Each plan is dequeued and disposed one by one; Clear alone would drop them without
			// releasing their resources.
			for (int n = ProcessQueues[i].Count - 1; n >= 0; n--)
			{
				SyncPlan plan = ProcessQueues[i].Dequeue();
				DisposeObject(plan);
			}
			ProcessQueues[i].Clear();
		}

		for (int i = 0; i < ReadyItems.Count; i++)
		{
			DisposeObject(ReadyItems[i]);
		}
		ReadyItems.Clear();

		// Items in these three lists are cleared but not disposed, unlike ReadyItems above.
		List<VideoFileIndex>[] lists = new List<VideoFileIndex>[] { SourceItems, SearchItems, CompletedItems };
		for (int i = 0; i < lists.Length; i++)
		{
			lists[i].Clear();
		}

		// With keepGroups the group objects survive with empty GroupItems, so group ids and colour
		// indexes stay valid.
		if (keepGroups)
		{
			if (ColorGroups != null)
			{
				for (int i = 0; i < ColorGroups.Count; i++)
				{
					if (ColorGroups[i] != null)
					{
						ColorGroups[i].GroupItems.Clear();
					}
				}
			}
		}
		else
		{
			if (ColorGroups != null)
			{
				for (int i = 0; i < ColorGroups.Count; i++)
				{
					DisposeObject(ColorGroups[i]);
				}
				ColorGroups.Clear();
			}

			if (DataPairs != null)
			{
				for (int i = 0; i < DataPairs.Count; i++)
				{
					DisposeObject(DataPairs[i]);
				}
				DataPairs.Clear();
			}

			if (FileReports != null)
			{
				for (int i = 0; i < FileReports.Count; i++)
				{
					DisposeObject(FileReports[i]);
				}
				FileReports.Clear();
			}
		}

		ReadStates = null;
		ProcessStates = null;
		SearchPaths = null;
		QueuedItems.Clear();

		// The cache writer is disposed on every clear, so a new one must be created before the
		// next save.
		DisposeObject(CacheWriter);
		CacheWriter = null;

		DisposeObject(CacheKeys);
		CacheKeys = null;
	}

	/// <summary> 
	/// Counts the ready items that still need a standard or a thorough scan 
	/// </summary> 
	public void CountRequiredScans()
	{
		// Both counts are reset only when the list exists; with a null list they keep their
		// previous values.
		List<VideoFileIndex> items = ReadyItems;
		if (items != null)
		{
			RequiredStandardCount = 0;
			RequiredThoroughCount = 0;
			for (int i = 0; i < ReadyItems.Count; i++)
			{
				if (ReadyItems[i] != null)
				{
					// An item counts toward at most one total, since a status can match only one
					// of the two checks.
					if (ReadyItems[i].CurrentReportStatus == ReportStatus.RequiredScanStandard)
					{
						RequiredStandardCount++;
					}
					if (ReadyItems[i].CurrentReportStatus == ReportStatus.RequiredScanThorough)
					{
						RequiredThoroughCount++;
					}
				}
			}
		}
	}

	/// <summary> 
	/// Marks a frame of a thorough item as done, the item is enabled once all its frames are done 
	/// </summary> 
	public void MarkFrameDone(int frame, int index)
	{
		List<VideoFileIndex> items = SearchItems;
		// Items that are already enabled are ignored, so a late call cannot re-create their flags.
		if (items != null && frame >= 0 && index >= 0 && index < items.Count && !SearchItems[index].IsEnabled)
		{
			// Flags are created lazily on the first frame, sized to SourceItems.Count in
			// sequential mode, else to the item's own index.
			if (SearchItems[index].Flags == null)
			{
				int size;
				if (UsesSequentialIndex)
				{
					size = SourceItems.Count;
				}
				else
				{
					size = index;
				}
				SearchItems[index].Flags = new bool[size];
			}

			// A frame at or beyond the flag length is not recorded but still triggers the
			// completion check below.
			if (frame < SearchItems[index].Flags.Length)
			{
				SearchItems[index].Flags[frame] = true;
			}

			// One unset flag stops the check; e.g. with 3 flags set as true,false,true the item
			// stays disabled.
			for (int i = 0; i < SearchItems[index].Flags.Length; i++)
			{
				if (!SearchItems[index].Flags[i])
				{
					return;
				}
			}

			// Once every flag is set the item is enabled and its flags are freed; with a
			// zero-length array this happens on the first call.
			SearchItems[index].IsEnabled = true;
			SearchItems[index].Flags = null;
		}
	}

	/// <summary> 
	/// Path of the data cache file 
	/// </summary> 
	public static string DataCachePath()
	{
		// The cache sits under the user's local application data folder, in a folder named by the
		// product.
		return string.Format("{0}\\{1}\\{2}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Application.ProductName, "DataCache.vcc");
	}

	/// <summary> 
	/// Path of the part cache file 
	/// </summary> 
	public static string PartCachePath()
	{
		return string.Format("{0}\\{1}\\{2}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Application.ProductName, "PartCache.vcc");
	}

	/// <summary> 
	/// Gives every group, its data pairs and its reports a color index from the sorted group ids 
	/// </summary> 
	public void AssignColorGroups()
	{
		if (ColorGroups.Count > 0)
		{
			// Duplicate group ids map to a single entry, so groups sharing an id share a colour.
			List<int> ids = new List<int>();
			for (int i = 0; i < ColorGroups.Count; i++)
			{
				if (ids.IndexOf(ColorGroups[i].GroupId) < 0)
				{
					ids.Add(ColorGroups[i].GroupId);
				}
			}
			// Sorting makes the colour index the rank of the id; e.g. ids 42, 7, 42 give 42 index
			// 1 and 7 index 0.
			ids.Sort();

			for (int i = 0; i < ColorGroups.Count; i++)
			{
				int colorIndex = ids.IndexOf(ColorGroups[i].GroupId);
				ColorGroups[i].ItemGroupId = colorIndex;

				for (int p = 0; p < ColorGroups[i].DataPairs.Count; p++)
				{
					for (int n = 0; n < ColorGroups[i].DataPairs[p].arVcDataBase.Length; n++)
					{
						ColorGroups[i].DataPairs[p].arVcDataBase[n].ColorGroupIndex = colorIndex;
					}
				}

				for (int r = 0; r < ColorGroups[i].Reports.Count; r++)
				{
					ColorGroups[i].Reports[r].ColorGroupIndex = colorIndex;
				}
			}
		}
	}

	/// <summary>
	/// The session's duplicates as a cache record: the source and search files by their cache
	/// index and, for each pair found, its search file in the row of its other file. Null when
	/// nothing was found.
	/// </summary>
	public VcCacheCompare GetDuplicateFinal(bool bLoadAsComparison)
	{
		if (DataPairs.Count == 0)
		{
			return null;
		}

		VcCacheCompare compare = new VcCacheCompare();
		compare.DurationRation = TimeRatioMax;
		compare.ArnFileSrcCacheIndex = SourceItems.ConvertAll(item => item.CacheFile.nFileIndex).ToArray();
		compare.ArnFileSearchCacheIndex = SearchItems.ConvertAll(item => item.CacheFile.nFileIndex).ToArray();
		if (!compare.PrepareDuplicateFound(bLoadAsComparison || UsesSequentialIndex))
		{
			compare.Dispose();
			return null;
		}

		for (int i = 0; i < DataPairs.Count; i++)
		{
			int first = DataPairs[i].arVcDataBase[0].vcFileReport.nFileIndex;
			int second = DataPairs[i].arVcDataBase[1].vcFileReport.nFileIndex;
			// The pair's sides may stand in either order against the source and search lists.
			if (!compare.InsertDuplicateFound(first, second) && !compare.InsertDuplicateFound(second, first))
			{
				compare.Dispose();
				return null;
			}
		}
		return compare;
	}
}
