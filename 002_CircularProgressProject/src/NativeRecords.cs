using System;
using System.Runtime.InteropServices;

/// <summary>
/// A node's native item record; only its address is kept.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NativeItem
{
    private IntPtr alignment;
}

/// <summary>
/// The 140-byte secondary block of a node tag.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 140)]
internal struct MemoryBlock8C
{
    private int alignment;
}

/// <summary>
/// One entry of a shell change registration: the folder's item list and whether its subfolders
/// are watched too.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ShellChangeEntry
{
    public IntPtr pidl;
    [MarshalAs(UnmanagedType.Bool)]
    public bool fRecursive;
}
