using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Runtime.InteropServices;
using VideoComparerCore;

// ****************************************
// FrameReaderBase
// ****************************************
partial class FrameReaderBase : NativePointerTracker
{
	/// <summary> 
	/// Exit, used to close out all instances 
	/// </summary> 
	private void Exit()
	{
		try
		{
			// The loop is asked to stop, then given at most 15 seconds to end before the data is
			// released.
			StopRequested = true;
			if (!IsFinished && WorkerThread.IsAlive)
			{
				WorkerThread.Join(15000);
			}

			DisposeData();

			if (StopEvent != null)
				StopEvent.Dispose();
			if (WorkSignal != null)
				WorkSignal.Dispose();
		}
		catch (Exception Exp)
		{
			string[] aString = new string[3];
			aString[0] = "98";
			aString[1] = Exp.Message;
			aString[2] = Exp.StackTrace;

			// The first format argument is a fixed trace tag that identifies where the error was
			// logged.
			Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", aString);
		}
	}

	#region ===== Protected Variables =====
	protected bool IsRunning;
	protected volatile bool StopRequested;
	protected volatile bool IsSuspended;
	protected unsafe NativeSource* NativeHandle;
	protected int SourceIndex;
	protected int TargetIndex;
	protected object LockTarget;

	/// <summary>
	/// Object locked while accessing the shared data
	/// </summary>
	protected object MonitorLock;
	protected int IdleTimeoutMs;
	protected int MaxAgeSeconds;
	protected AutoResetEvent ReadyEvent;
	protected AutoResetEvent StopEvent;
	protected long[] StartTimes;
	protected long[] EndTimes;
	protected long[] SizeHistory;
	protected long[] DurationHistory;
	protected bool IsCancelled;
	protected Queue PendingFrames;

	/// <summary>
	/// Maximum queue size 
	/// </summary>
	protected int MaxQueueSize;
	protected int QueuedCount;

	/// <summary>
	/// Set when the thread has left its loop
	/// </summary>
	protected volatile bool IsFinished;
	protected volatile bool IsAborted;

	/// <summary>
	/// Thread running the read loop
	/// </summary> 
	protected Thread WorkerThread;

	/// <summary> 
	/// Looped event object 
	/// </summary> 
	protected AutoResetEvent WorkSignal;
	protected bool IsFrameReady;
	protected unsafe NativeContextHandle* NativeContext;
	protected int Attempts;
	protected bool HasError;
	protected int ErrorCode;

	/// <summary>
	/// Set when the read loop caught an exception
	/// </summary>
	protected bool IsFaulted;
	#endregion

	public unsafe FrameReaderBase()
	{
		// If any step throws, the finally block releases the base resources so a half-built reader
		// does not keep them.
		bool bOk = false;

		try
		{
			IsRunning = true;
			NativeHandle = null;
			StopRequested = false;
			LockTarget = null;
			MonitorLock = null;
			StopEvent = new AutoResetEvent(false);

			StartTimes = null;
			EndTimes = null;
			SizeHistory = null;
			DurationHistory = null;

			PendingFrames = null;
			IsFinished = false;
			IsAborted = false;
			QueuedCount = 0;
			IsFrameReady = false;

			SourceIndex = -1;
			TargetIndex = -1;
			MaxQueueSize = 32;
			IdleTimeoutMs = 120;
			MaxAgeSeconds = 86399;

			NativeContext = null;
			Attempts = 0;

			LeakLabel = null;

			ReadyEvent = null;
			HasError = false;
			ErrorCode = 0;
			IsSuspended = false;
			IsFaulted = false;
			IsCancelled = false;
			WorkSignal = new AutoResetEvent(false);

			// The thread starts inside the constructor, so RunLoop can run before a derived
			// constructor has finished.
			Thread _self = new Thread(RunLoop);
			WorkerThread = _self;
			_self.Start();

			bOk = true;
		}
		finally
		{
			// Finalize if there was a problem
			if (!bOk)
				base.Dispose(true);
		}
	}

	/// <summary>
	/// True when the source stream can be positioned at its start
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool IsStreamOpen()
	{
		NativeSource* source = NativeHandle;
		if (source != null && SourceIndex != -1)
		{
			// Three seek modes are tried in turn; the stream counts as open if any one of them
			// succeeds.
			if (NativeMethods.SeekFrame(source, SourceIndex, 0L, 8) < 0
				&& NativeMethods.SeekFrame(NativeHandle, SourceIndex, 0L, 12) < 0
				&& NativeMethods.SeekFrame(NativeHandle, SourceIndex, 0L, 0) < 0)
			{
				return false;
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// One pass of the decode thread: every queued file is processed, and its IsPending cleared
	/// </summary>
	protected void ProcessQueue()
	{
		while (!StopRequested)
		{
			System.Collections.Generic.KeyValuePair<VideoFileIndex, bool> item;
			lock (PendingFrames)
			{
				if (PendingFrames.Count == 0)
					return;
				item = (System.Collections.Generic.KeyValuePair<VideoFileIndex, bool>)PendingFrames.Dequeue();
			}

			try
			{
				TryProcessItem(item.Key, item.Value);
			}
			finally
			{
				item.Key.IsPending = false;
			}
		}
	}

	/// <summary>
	/// Frees the decoder and closes the source
	/// </summary>
	protected unsafe void DisposeData()
	{
		NativeContextHandle* context = NativeContext;
		if (context != null)
			NativeMethods.FreeContext(&context);
		NativeContext = null;

		NativeSource* source = NativeHandle;
		if (source != null)
			NativeMethods.CloseInput(&source);
		NativeHandle = null;
		SourceIndex = -1;
	}

	#region ===== Public Delegated =====
	[return: MarshalAs(UnmanagedType.U1)]
	public virtual bool TryProcessItem(VideoFileIndex file, [MarshalAs(UnmanagedType.U1)]bool readKeyFrames)
	{
		return false;
	}


	[return: MarshalAs(UnmanagedType.U1)]
	public virtual unsafe bool TryReadFrame(SyncPlan data, int n, [MarshalAs(UnmanagedType.U1)]bool has, SequenceType* t, bool* b)
	{
		return false;
	}


	public virtual unsafe void ReadFrame(SyncPlan plan, int branch, SequenceType* kind)
	{

	}


	public virtual void HandleChange(SequenceBuffer buffer)
	{

	}


	[return: MarshalAs(UnmanagedType.U1)]
	public virtual bool TryQueueItem(VideoFileIndex file, [MarshalAs(UnmanagedType.U1)]bool readKeyFrames)
	{
		return false;
	}


	[return: MarshalAs(UnmanagedType.U1)]
	public virtual bool CanSkipItem(VideoFileIndex file)
	{
		return false;
	}
	#endregion

	#region ===== Public Members =====
	/// <summary>
	/// Set to stop the read loop
	/// </summary>
	public bool IsStopRequested
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get { return StopRequested; }
		[param: MarshalAs(UnmanagedType.U1)]
		set { StopRequested = value; }
	}

	public object SyncTarget
	{
		get { return LockTarget; }
		set { LockTarget = value; }
	}

	public int IdleTimeout
	{
		get { return IdleTimeoutMs; }
		set { IdleTimeoutMs = value; }
	}

	/// <summary>
	/// Signalled while waiting for the lock
	/// </summary>
	public AutoResetEvent ReadySignal
	{
		get { return ReadyEvent; }
		set { ReadyEvent = value; }
	}

	#endregion

	#region ===== Protected Methods =====
	protected virtual unsafe NativeFrame* AllocateFrame(Size size, FrameOptions format)
	{
		return null;
	}


	protected virtual unsafe void FreeFrame(NativeFrame* frame)
	{
		
	}


	/// <summary>
	/// Kills the thread 
	/// </summary>
	protected void StopThread()
	{
		try
		{
			// Kill the thread
			if (null != WorkerThread)
			{
				if (WorkerThread.IsAlive)
				{
					// The thread gets 200 ms to leave its loop before it is aborted.
					WorkerThread.Join(200);
				}
				// Abort the thread
				if (WorkerThread.IsAlive)
				{
					WorkerThread.Abort();
				}

				WorkerThread = null;
			}
		}
		catch (Exception Exp)
		{
			string[] aString = new string[3];
			aString[0] = "122";
			aString[1] = Exp.Message;
			aString[2] = Exp.StackTrace;

			Trace.TraceError("Exception (traceline {0})\t{1}\n{2}", aString);
		}
	}

	/// <summary> 
	/// Thread loop, processes each time the work signal is set until a stop is requested 
	/// </summary> 
	protected void RunLoop()
	{
		Exception ExpLast = null;

		try
		{
			IsFinished = false;
			IsAborted = false;

			while (!StopRequested)
			{
				// The 100 ms wait timeout makes the loop check StopRequested at least that often
				// even when no work is signalled.
				if (WorkSignal.WaitOne(100))
				{
					ProcessQueue();
				}
			}

			// IsFinished is set on both a normal exit and an exception, and Exit relies on it to
			// skip the join.
			IsFinished = true;
		}
		catch (Exception Exp)
		{
			ExpLast = Exp;

			string[] aString = new string[4];
			aString[0] = "3572";
			aString[1] = ((LeakLabel != null) ? LeakLabel : "");
			aString[2] = Exp.Message;
			aString[3] = Exp.StackTrace;

			Trace.TraceError("Exception (traceline {0}, videoname {1} )\t{2}\n{3}", aString);

			IsFinished = true;
			// After a fault the loop does not restart, so no further work signals are handled.
			IsFaulted = true;
		}
	}

	/// <summary> 
	/// Tries to lock the shared data, returns false when stopped or aborted 
	/// </summary> 
	[return: MarshalAs(UnmanagedType.U1)]
	protected bool TryAcquireLock()
	{
		if (null != MonitorLock)
		{
			while (!StopRequested)
			{
				if (IsAborted)
				{
					break;
				}

				// ReadyEvent is signalled on every retry, so it must be set before this is called
				// when MonitorLock is not null.
				ReadyEvent.Set();

				// Short 10 ms attempts keep the loop responsive to a stop or abort request.
				if (Monitor.TryEnter(MonitorLock, 10))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary> 
	/// Calls Monitor exit if we locked the critical region 
	/// </summary> 
	protected void ReleaseLock()
	{
		if (null != MonitorLock)
		{
			// Call this only after TryAcquireLock returned true, since Monitor.Exit throws when
			// the lock is not held.
			Monitor.Exit(MonitorLock);
		}
	}

	/// <summary>
	/// Waits while the queue is full, releasing and retaking the locks 
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	protected unsafe bool WaitForSlot(Stopwatch KeyTime, bool* pLocked)
	{
		// The caller must hold both MonitorLock and PendingFrames on entry; both are released
		// while the queue drains.
		if (PendingFrames.Count >= MaxQueueSize)
		{
			object key = MonitorLock;
			if (null != key)
			{
				Monitor.Exit(key);
			}

			(*pLocked) = false;
			KeyTime.Stop();
			KeyTime.Reset();

			while (!StopRequested)
			{
				if (IsAborted)
					break;

				// The loop keeps releasing and retaking the queue lock until the queue is empty,
				// not just below the limit.
				if (PendingFrames.Count > 0)
				{
					Monitor.Exit(PendingFrames);

					// Yield the thread so there is less stall waiting for the queue
					Thread.Sleep(10);

					// Retry the lock
					if (Monitor.TryEnter(PendingFrames, 30000))
					{
						continue;
					}

					// If the queue lock is not regained within 30 seconds, false is returned and
					// neither lock is held.
					return false;
				}
				break;
			}

			Monitor.Exit(PendingFrames);

			if (!StopRequested && !IsAborted)
			{
				// MonitorLock is retaken before the queue lock, keeping the same order as the
				// caller to avoid deadlock.
				if (!TryAcquireLock())
				{
					IsFinished = true;
					return false;
				}

				(*pLocked) = true;
				KeyTime.Start();

				if (!Monitor.TryEnter(PendingFrames, 30000))
					return false;
			}
			else
			{
				// Return that we failed
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Verify the frame size is between 16 and 8192 pixels
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	protected bool IsValidFrameSize(Size size)
	{
		// Both sides must be within 16 to 8192 inclusive; e.g. 8192x16 passes and 15x100 fails.
		return (size.Width >= 16 && size.Height >= 16 && size.Width <= 8192 && size.Height <= 8192);
	}

	/// <summary> 
	/// Base.. need to call base.Dispose to clean up unmanged 
	/// </summary> 
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				Exit();
			}
			finally
			{
				// The base release runs even if Exit throws, so the native resources are always
				// freed.
				base.Dispose(true);
			}
		}
		else
		{
			base.Dispose(false);
		}
	}
	#endregion
}
