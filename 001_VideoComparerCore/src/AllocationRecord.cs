/*
 * Records one tracked unmanaged pointer with the method, source file and line that registered it;
 * Clear drops only the two strings.
 */
using System;

class AllocationRecord
{
    public AllocationRecord()
    {
        Pointer = IntPtr.Zero;
        SourceFile = null;
        MethodName = null;
        LineNumber = 0;
    }

    public void Clear()
    {
        this.SourceFile = null;
        this.MethodName = null;
    }

    public IntPtr Pointer;
    public String SourceFile;
    public String MethodName;
    public int LineNumber;
}
