/*
 * Declares enums for the reinforcement face, top or bottom, and the direction, major or minor.
 */
using Autodesk.Revit.DB;

namespace SmartRebar.Models
{
    public enum ReinforcementFaceKind
    {
        Top,
        Bottom
    }

    public enum ReinforcementDirectionKind
    {
        Major,
        Minor
    }
}
