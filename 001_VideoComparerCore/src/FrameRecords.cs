/*
 * Holds the plain records used while matching frames: a resettable match state, frame entries kept
 * in a fixed-size buffer, key classes that each compare by one integer or double field, a linear
 * value-to-index mapper, and disposable holders for Bitmap snapshots. FrameEntryBuffer.Insert
 * keeps its entries in descending Time order and pushes the smallest entry out when a larger time
 * arrives, so the buffer works as a top-N list by time. The IComparer implementations let an
 * instance be passed wherever a non-generic comparer is accepted, and every other field is ignored
 * when ordering. Disposal runs downward: SequenceBuffer releases each FrameSnapshot, which frees
 * its Bitmap, and TimeMapper disposes its FrameEntryBuffer.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using VideoComparerCore;

internal class MatchState
{
	public double LastScore;

	public double LastIndex;

	public double Scale;

	public double Offset;

	public double Bias;

	public double Accumulated;

	public double Weight;

	public int StartFrame;

	public int EndFrame;

	public int FrameCount;

	public bool IsActive;

	public int RunLength;

	public double Threshold;

	public bool IsDone;

	public double Ratio;

	public double ErrorValue;

	public double Total;

	/// <summary>
	/// The constructor delegates to Reset, so a new instance and a reset one start from the same
	/// defaults: scores and indices at -1, Scale and Ratio at 1, everything else zero or false.
	/// </summary>
	public MatchState()
	{
		this.Reset();
	}

	public void Reset()
	{
		this.LastScore = -1d;
		this.LastIndex = -1d;
		this.Accumulated = 0d;
		this.Scale = 1d;
		this.Offset = 0d;
		this.Bias = 0d;
		this.Weight = 0d;
		this.StartFrame = 0;
		this.EndFrame = 0;
		this.FrameCount = 0;
		this.IsActive = false;
		this.RunLength = 0;
		this.Threshold = 0d;
		this.IsDone = false;
		this.Ratio = 1d;
		this.Total = 0d;
		this.ErrorValue = 0d;
	}
}

internal class FrameEntry : IComparer
{
	public double Time;

	public int Index;

	public int Flag;

	public double Scale;

	public bool IsSet;

	public int Rank;

	public int Mark;

	/// <summary>
	/// Time starts at -1 as the unset marker; an empty FrameEntryBuffer therefore accepts any
	/// inserted time greater than -1.
	/// </summary>
	public FrameEntry()
	{
		this.Time = -1d;
		this.Index = 0;
		this.Flag = 0;
		this.Scale = 1d;
		this.IsSet = false;
		this.Rank = 0;
		this.Mark = 0;
	}

	public void Reset()
	{
		this.Time = -1d;
		this.Index = 0;
		this.Flag = 0;
		this.Scale = 1d;
		this.IsSet = false;
		this.Rank = 0;
		this.Mark = 0;
	}

	/// <summary>
	/// Returns this so a copy can be chained; FrameEntryBuffer.Insert uses it to shift entries down
	/// one slot.
	/// </summary>
	public FrameEntry CopyFrom(FrameEntry source)
	{
		this.Time = source.Time;
		this.Index = source.Index;
		this.Flag = source.Flag;
		this.Scale = source.Scale;
		this.IsSet = source.IsSet;
		this.Rank = source.Rank;
		this.Mark = source.Mark;
		return this;
	}

	/// <summary>
	/// Orders by Index only and returns exactly -1, 0 or 1; Time and the other fields play no part.
	/// </summary>
	public virtual int Compare(object left,
                               object right)
	{
		FrameEntry first = (FrameEntry)left;
        FrameEntry second = (FrameEntry)right;
	    if (first.Index < second.Index)
	    {
	        return -1;
	    }
	    return first.Index == second.Index ? 0 : 1;
	}
}

internal class FrameEntryByTime : FrameEntry
{
	/// <summary>
	/// Same contract as the base comparer but orders by Time, so one sort can be switched from
	/// index order to time order by choosing the subclass.
	/// </summary>
	public override int Compare(object left,
	                            object right)
	{
		FrameEntry first = (FrameEntry)left;
		FrameEntry second = (FrameEntry)right;
		if (first.Time < second.Time)
		{
			return -1;
		}
	    return first.Time == second.Time ? 0 : 1;
	}
}

internal class FrameEntryBuffer : IDisposable
{
	public FrameEntry[] Entries;

	/// <summary>
	/// Every slot is filled with its own FrameEntry up front, so Insert and ResetEntries never meet
	/// a null slot; a count of zero leaves an empty array.
	/// </summary>
	public FrameEntryBuffer(int count)
	{
        this.Entries = new FrameEntry[count];
        int index = 0;
	    if (0 >= this.Entries.Length)
	    {
	        return;
	    }
	    do
	    {
	        this.Entries[index] = new FrameEntry();
            index = index + 1;
	    } while (index < this.Entries.Length);
	}

	private void ReleaseEntries()
	{
		IDisposable disposable = (object)this.Entries as IDisposable;
		if (disposable != null)
		{
			disposable.Dispose();
		}
		this.Entries = null;
	}

	public void ResetEntries()
	{
        FrameEntry[] array = this.Entries;
        FrameEntry entry;
		for (int i = 0; i < array.Length; i++)
		{
            entry = array[i];
			entry.Time = -1.0;
			entry.Index = 0;
			entry.Flag = 0;
			entry.Scale = 1.0;
			entry.IsSet = false;
			entry.Rank = 0;
			entry.Mark = 0;
		}
	}

	/// <summary>
	/// Requires at least one entry. Example with times [9, 5, 2] and time 6: 6 beats the last (2),
	/// the scan stops at i = 1 because 6 &lt;= 9, slot 2 takes a copy of slot 1 giving [9, 5, 5],
	/// then slot 1 gets 6, giving [9, 6, 5], and 1 is returned. A time not greater than the last
	/// one returns -1 and changes nothing.
	/// </summary>
	public int Insert(double time)
	{
        FrameEntry[] array = this.Entries;
	    int last = array.Length - 1;
		if (time > array[last].Time)
		{
            int i = last;
			while (i > 0)
			{
                if (time <= array[i - 1].Time)
                {
                    break;
                }
				i = i - 1;
			}
		    int slot = last;
		    if (slot >= i + 1)
		    {
		        do
		        {
		            array[slot].CopyFrom(array[slot - 1]);
		            slot = slot - 1;
		        } while (slot >= i + 1);
		    }
			// Only Time and Index are set; Flag, Scale, IsSet, Rank and Mark keep the values this
			// slot held before the shift.
			FrameEntry entry = this.Entries[i];
			entry.Time = time;
			entry.Index = 0;
			return i;
		}
		return -1;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			this.ReleaseEntries();
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
}

internal class SequenceIndexComparer : IComparer
{
	public int Position;

	public int Rank;

	public int Key;

	public int Count;

	public bool IsValid;

	public SequenceIndexComparer()
	{
		this.Rank = 0;
		this.Position = 0;
		this.Key = 0;
		this.Count = 0;
		this.IsValid = false;
	}

	/// <summary>
	/// Orders by Key alone; Position, Rank, Count and IsValid are ignored.
	/// </summary>
	public virtual int Compare(object left,
                               object right)
	{
		SequenceIndexComparer first = (SequenceIndexComparer)left;
        SequenceIndexComparer second = (SequenceIndexComparer)right;
        if (first.Key < second.Key)
        {
            return -1;
        }
        return first.Key == second.Key ? 0 : 1;
	}
}

internal class TimeMapper : IDisposable
{
	public int Version;

	public long Duration;

	public int SourceOffset;

	public int TargetOffset;

	public double Scale;

	public bool IsOpen;

	public bool IsLoaded;

	public bool IsDirty;

	public int LastIndex;

	public FrameEntryBuffer Entries;

	public TimeMapper()
	{
		this.Version = 0;
		this.Duration = 0L;
		this.SourceOffset = 0;
		this.TargetOffset = 0;
		this.Scale = 1.0;
		this.IsOpen = false;
		this.IsLoaded = false;
		this.Entries = null;
		this.IsDirty = false;
		this.LastIndex = -1;
	}

	/// <summary>
	/// Maps a value to an index by removing SourceOffset, dividing by Scale, rounding and adding
	/// TargetOffset. Example with SourceOffset 100, Scale 2, TargetOffset 5: value 107 gives 7 / 2
	/// = 3.5, which Math.Round's default to-even rounding makes 4, so the result is 9; value 105
	/// gives 2.5, rounded to 2, so 7.
	/// </summary>
	public int ToIndex(int value)
	{
		return (int)Math.Round((value - this.SourceOffset) / this.Scale) + this.TargetOffset;
	}

	/// <summary>
	/// Inverse of ToIndex, but rounding loses the remainder: with the values above, ToValue(9) = (9
	/// - 5) * 2 + 100 = 108, not 107.
	/// </summary>
	public int ToValue(int index)
	{
		return (int)Math.Round((index - this.TargetOffset) * this.Scale) + this.SourceOffset;
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
            FrameEntryBuffer disposable = this.Entries;
			if (disposable != null)
			{
				disposable.Dispose();
			}
			this.Entries = null;
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
}

internal class PositionKey : IComparer
{
	public int Index;

	public long Position;

	public PositionKey()
	{
		this.Index = 0;
		this.Position = 0L;
	}

	public void CopyFrom(PositionKey source)
	{
		this.Index = source.Index;
		this.Position = source.Position;
	}

	public virtual int Compare(object left,
	                           object right)
	{
		PositionKey first = (PositionKey)left;
		PositionKey second = (PositionKey)right;
        if (first.Index < second.Index)
        {
            return -1;
        }
        return first.Index == second.Index ? 0 : 1;
	}

	/// <summary>
	/// Same Index-only ordering as Compare, taking typed arguments so callers avoid the object
	/// casts.
	/// </summary>
	public virtual int CompareKeys(PositionKey first,
	                               PositionKey second)
	{
	    if (first.Index < second.Index)
	    {
	        return -1;
	    }
	    return first.Index == second.Index ? 0 : 1;
	}
}

internal class TimedPositionKey : PositionKey
{
	public long Offset;

	public void CopyFrom(TimedPositionKey source)
	{
		this.Index = source.Index;
		this.Position = source.Position;
		this.Offset = source.Offset;
	}
}

internal class TimestampKey : PositionKey
{
	public long Timestamp;

	/// <summary>
	/// Carries EndPosition across into Timestamp; ExtendedPositionKey.CopyFrom(TimestampKey) does
	/// the reverse, and neither direction copies Offset or Span.
	/// </summary>
	public void CopyFrom(ExtendedPositionKey source)
	{
		this.Index = source.Index;
		this.Position = source.Position;
		this.Timestamp = source.EndPosition;
	}

	public void CopyFrom(TimestampKey source)
	{
		this.Index = source.Index;
		this.Position = source.Position;
		this.Timestamp = source.Timestamp;
	}
}

internal class ExtendedPositionKey : TimedPositionKey
{
	public long EndPosition;

	public long Span;

	public void CopyFrom(TimestampKey source)
	{
		this.Index = source.Index;
		this.Position = source.Position;
		this.EndPosition = source.Timestamp;
	}

	public void CopyFrom(ExtendedPositionKey source)
	{
		this.Index = source.Index;
		this.Position = source.Position;
		this.Offset = source.Offset;
		this.EndPosition = source.EndPosition;
		this.Span = source.Span;
	}
}

internal class FrameSnapshot : IDisposable
{
	public ExtendedPositionKey Position;

	public Bitmap Frame;

	public bool IsLoaded;

	public FrameSnapshot()
	{
		this.Frame = null;
		this.IsLoaded = false;
		this.Position = new ExtendedPositionKey();
	}

	/// <summary>
	/// Frees the Bitmap and drops Position; afterwards both fields are null, so the snapshot cannot
	/// be read again.
	/// </summary>
	public void ReleaseResources()
	{
		if (this.Frame != null)
		{
			this.Frame.Dispose();
		}
		this.Frame = null;
		ExtendedPositionKey position = this.Position;
		if (position != null)
		{
            IDisposable disposable = position as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
		this.Position = null;
	}

	/// <summary>
	/// Releases nothing itself; the Bitmap is freed only through ReleaseResources, which is why
	/// SequenceBuffer calls both.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
}

internal class SequenceBuffer : IDisposable
{
	public int Branch;

	public SequenceType Kind;

	public FrameSnapshot[] Frames;

	public int[] Indices;

	/// <summary>
	/// Only records kind and branch. Frames stays null and Indices is not set.
	/// </summary>
	public SequenceBuffer(SequenceType kind,
	                      int branch)
	{
		this.Kind = kind;
		this.Branch = branch;
		this.Frames = null;
	}

	public SequenceBuffer()
	{
		this.Kind = SequenceType.None;
		this.Branch = 0;
		this.Frames = null;
		this.Indices = null;
	}

	/// <summary>
	/// Null slots in Frames are skipped; every other snapshot has its Bitmap freed before being
	/// disposed, and both arrays end up null.
	/// </summary>
	private void ReleaseFrames()
	{
		if (this.Indices != null)
		{
			this.Indices = null;
		}
		this.Indices = null;
		FrameSnapshot[] array = this.Frames;
		if (array != null)
		{
            int index = 0;
		    while (index < array.Length)
		    {
		        FrameSnapshot snapshot = array[index];
		        if (snapshot != null)
		        {
		            snapshot.ReleaseResources();
		            snapshot.Dispose();
		        }
		        index = index + 1;
		    }
			this.Frames = null;
        }
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			this.ReleaseFrames();
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
}

internal class DualFrameHolder : IDisposable
{
	public FrameSnapshot[] Frames;

	public double Score;

	public bool IsFixed;

	public bool IsReady;

	public int Index;

	public bool IsDirty;

	public DualFrameHolder()
	{
		// Two slots that start out null; this class only holds the array.
		this.Frames = new FrameSnapshot[2];
		this.Score = -1.0;
		this.IsReady = false;
		this.Index = -1;
		this.IsFixed = false;
		this.IsDirty = false;
	}

	/// <summary>
	/// Drops the reference to the array only; snapshots in it are not released here.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			if (this.Frames != null)
			{
				this.Frames = null;
			}
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
}
