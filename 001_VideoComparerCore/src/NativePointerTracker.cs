/*
 * Keeps a lock-guarded list of unmanaged pointers that a subclass has registered, each tagged with
 * the calling method and with the source file and line one frame further up, and reports whatever
 * is still registered as leaks. Subclasses call RegisterPointer after obtaining a pointer and
 * UnregisterPointer before releasing it. ReportLeaks logs the list and empties it. Dispose reports
 * once more and then drops the list, so later calls do nothing. Defining TRACE here keeps the
 * System.Diagnostics.Trace calls compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;

unsafe class NativePointerTracker : IDisposable
{
    /// <summary>
    /// Appended to the leak summary line; a null label is written as empty text.
    /// </summary>
    protected string LeakLabel;

    /// <summary>
    /// Also serves as the lock object for every method, and each method first checks it for null,
    /// so once Clean has run they all do nothing.
    /// </summary>
    protected List<AllocationRecord> Records;

    public NativePointerTracker()
    {
        LeakLabel = null;
        Records = new List<AllocationRecord>();
    }

    /// <summary>
    /// Reports before dropping the list, so records still held at disposal reach the trace log.
    /// </summary>
    private void Clean()
    {
        ReportLeaks();

        Records = null;
    }

    protected
        unsafe void RegisterPointer(void* unmanagedObject)
    {
        if (Records != null)
        {
            try
            {
                // Waits up to 30 seconds for the lock; on timeout the assertion fires and the
                // pointer is not recorded.
                if (System.Threading.Monitor.TryEnter(Records, 30000) == false)
                {
                    Trace.Assert(false);
                }
                else
                {
                    AllocationRecord record = new AllocationRecord();

                    System.Diagnostics.StackFrame caller = new System.Diagnostics.StackFrame(1, true);
                    record.MethodName = caller.GetMethod().Name;

                    System.Diagnostics.StackFrame source = new System.Diagnostics.StackFrame(2, true);
                    record.SourceFile = source.GetFileName();
                    record.LineNumber = source.GetFileLineNumber();

                    record.Pointer = new IntPtr(unmanagedObject);

                    Records.Add(record);

                    System.Threading.Monitor.Exit(Records);
                }

            }
            catch (Exception Exc)
            {

                // Exceptions are traced rather than rethrown, so a failed registration never
                // reaches the caller.
                Trace.TraceError(
                     "Exception (traceline {0})\t{1}\n{2}",
                      58,
                      Exc.Message,
                      Exc.StackTrace
                );
            }
        }
    }

    protected
        unsafe void UnregisterPointer(void* unmanagedObject)
    {
        if (Records != null)
        {
            try
            {
                if (System.Threading.Monitor.TryEnter(Records, 30000) == false)
                {
                    Trace.Assert(false);
                }
                else
                {
                    bool fFound = false;
                    int iTableCount;
                    // Linear scan that removes only the first record with an equal address, so a
                    // pointer registered twice needs two unregister calls.
                    for (iTableCount = 0; iTableCount < Records.Count; ++iTableCount)
                    {
                        IntPtr intPtr = new IntPtr(unmanagedObject);
                        if (Records[iTableCount].Pointer == intPtr)
                        {
                            fFound = true;

                            AllocationRecord sTrace = Records[iTableCount];

                            sTrace.SourceFile = null;
                            sTrace.MethodName = null;

                            Records.RemoveAt(iTableCount);
                            break;
                        }
                    }


                    if (fFound == false)
                    {

                        // An address that was never registered, or was already removed, is only
                        // logged.
                        Trace.TraceInformation("\tSafeUmMem\tUnknownPtr");
                    }

                    System.Threading.Monitor.Exit(Records);
                }

            }
            catch (Exception Exc)
            {

                Trace.TraceError(
                     "Exception (traceline {0})\t{1}\n{2}",
                      96,
                      Exc.Message,
                      Exc.StackTrace
                );
            }
        }
    }

    protected void ReportLeaks()
    {
        if (Records != null)
        {
            try
            {
                if (System.Threading.Monitor.TryEnter(Records, 30000) == false)
                {
                    Trace.Assert(false);
                }
                else
                {

                    // The summary line carries the full count, but detail lines stop at 16, and
                    // every record is still cleared; for example, 20 records give one summary
                    // saying 20, 16 detail lines and an empty list.
                    if (Records.Count > 0)
                    {

                        Trace.TraceInformation("\tSafeUmMem\tMemoryLeak\t{0} Ptr\t{1}",
                                Records.Count, (LeakLabel != null ? LeakLabel : ""));
                    }

                    for (int iIndexPresence = 0; iIndexPresence < Records.Count; ++iIndexPresence)
                    {

                        // Shows only 16 first entries
                        if (iIndexPresence < 16)
                        {

                            Trace.TraceInformation(
                                "\tSafeUmMem\tMemoryLeak\t{0}\t{1}\t{2}",
                                Records[iIndexPresence].MethodName,
                                Records[iIndexPresence].LineNumber,
                                Records[iIndexPresence].SourceFile
                            );
                        }

                        AllocationRecord sTrace = Records[iIndexPresence];

                        sTrace.SourceFile = null;
                        sTrace.MethodName = null;
                    }

                    Records.Clear();

                    System.Threading.Monitor.Exit(Records);
                }

            }
            catch (Exception Exc)
            {

                Trace.TraceError(
                     "Exception (traceline {0})\t{1}\n{2}",
                      134,
                      Exc.Message,
                      Exc.StackTrace
                );
            }
        }
    }

    /// <summary>
    /// Only the disposing path cleans up; a call with false changes nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.Clean();
        }
    }

    public void Dispose()
    {
        Dispose(true);

        GC.SuppressFinalize(this);
    }
}
