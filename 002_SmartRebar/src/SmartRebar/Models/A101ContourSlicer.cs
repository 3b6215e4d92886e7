/*
 * Declares two enums: which end of a strip meets the outer edge, and what to do with that strip.
 */
using Autodesk.Revit.DB;

namespace SmartRebar.Models
{
    public enum A101OuterEdgeSide
    {
        None = 0,
        NegativeEnd = -1,
        PositiveEnd = 1,
    }

    public enum A101OuterEdgeStripAction
    {
        Reinforce = 0,
        IgnoreOutside = 1,
        IgnoreNarrowResidual = 2,
        LocalizedFailure = 3,
    }
}
