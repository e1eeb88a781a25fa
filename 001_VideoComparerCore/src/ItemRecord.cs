/*
 * Holds an index, a length and a label, which start at zero, zero and null.
 */
using System;

class ItemRecord
{
    public int Index;
    public int Length;
    public string Label;

    public ItemRecord() { Length = 0; Index = 0; Label = null; }
}
