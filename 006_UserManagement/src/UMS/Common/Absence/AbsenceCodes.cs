/*
 * Declares the AbsenceCodes enum, which has no members.
 */
namespace UMS.Common.Absence
{
    public enum AbsenceCodes { }
}
