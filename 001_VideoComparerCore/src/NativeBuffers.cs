using System;
using System.Runtime.InteropServices;

partial class NativeBuffers:IDisposable
{
	public unsafe CopyBlock* FirstBuffer;
	public unsafe CopyBlock* SecondBuffer;
	public unsafe bool* Flags;
	public unsafe double* Values;
	public bool IsReady;
	public int ItemCount;
	public Int64 StartTicks;
	public Int64 EndTicks;
	public unsafe NativeFrame* Frame;
	public bool IsComplete;
	public double Scale;
	public double Offset;

	// ===== IDisposable methods ===== 

	/// <summary> 
	/// Clean up the references where needed, be sure to not dispose of resources twice
	/// </summary> 
	public void Dispose()
	{
		// Managed members are released only on this path, never from a finalizer.
		ReleaseResources(true);

		// Take this object off the Finalization queue and prevent the finalization code
		// from executing a second time
		GC.SuppressFinalize(this);
	}

	/// <summary> 
	/// Releases the buffers when called by the user. 
	/// </summary> 
	/// <param name="disposing">True if called by the user.</param> 
	protected virtual void ReleaseResources([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// Only a call with disposing set touches the buffers; otherwise the pointers are left as
		// they are.
		if (disposing)
		{
			// If called from user code (Call to Dispose()) 
			// Dispose any member references from this class 
			DisposeData();
		}
	}

	protected int PendingCount;

	/// <summary>
	/// Frees the native buffers and the frame; each pointer is set to null so a second call frees
	/// nothing.
	/// </summary>
	protected unsafe void DisposeData()
	{
		Module1.Free(FirstBuffer);
		FirstBuffer = null;
		Module1.Free(SecondBuffer);
		SecondBuffer = null;
		Module1.Free(Flags);
		Flags = null;
		Module1.Free(Values);
		Values = null;
		if (Frame != null)
		{
			Module1.FreePicture((HeaderBlock*)Frame);
			Module1.FreeFrame(Frame);
		}
		Frame = null;
	}
}
