/*
 * Enumerates signal source kinds; the default value zero is None.
 */
using System.Windows.Forms;

namespace VideoComparerCore
{
    public enum SignalSrcType
    {
        None,
        KeyFrame,
        ModificationRate,
        LevelMean,
    };

};
