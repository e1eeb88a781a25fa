/*
 * Declares five opaque value types whose byte sizes are set by StructLayout and marked as native
 * C++ classes, so managed code can hold them without seeing their members; each lone private field
 * only sets the alignment.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualC;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential, Size=48), UnsafeValueType,
 DebugInfoInPDB, MiscellaneousBits(65), NativeCppClass]
internal struct NativeRecord48
{
    // Fields
    private long alignment;
}

/// <summary>
/// 0x24 is 36 bytes, and its int field gives 4-byte alignment, where the long-based records get 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=0x24), DebugInfoInPDB, MiscellaneousBits(0x41), NativeCppClass]
internal struct NativeRecord36
{
    // Fields
    private int alignment;
}

[DebugInfoInPDB, StructLayout(LayoutKind.Sequential, Size=0x18), MiscellaneousBits(0x40), NativeCppClass]
internal struct NativeRecord24
{
    // Fields
    private long alignment;
}

/// <summary>
/// Same 24-byte size and 8-byte alignment as NativeRecord24, but a distinct type.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size=0x18), MiscellaneousBits(0x40), NativeCppClass, DebugInfoInPDB]
internal struct NativeRecord24Alt
{
    // Fields
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size=8), MiscellaneousBits(0x41), DebugInfoInPDB, NativeCppClass]
internal struct NativeRecord8
{
    // Fields
    private long alignment;
}
