/*
 * Declares UserTypes and LanguageTypes, two enums with no members.
 */
namespace UMS.Common
{
    public enum UserTypes { }

    public enum LanguageTypes { }
}
