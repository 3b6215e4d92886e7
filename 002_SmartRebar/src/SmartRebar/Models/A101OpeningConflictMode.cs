/*
 * Declares the three ways a conflict with an opening can be handled.
 */
namespace SmartRebar.Models
{
    public enum A101OpeningConflictMode
    {
        RedZone = 0,
        IgnoreOpening = 1,
        Auto1201ElseRed = 2,
    }
}
