/*
 * Declares an enum whose two members carry the numbers in their names as values.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace SmartRebar.Models
{
    public enum A101RebarFamilyKind
    {
        Straight1001 = 1001,
        Bent1201 = 1201,
    }
}
