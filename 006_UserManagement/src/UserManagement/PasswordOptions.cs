/*
 * Password rules: the allowed length range, how many characters of each class are needed, and each
 * class's characters, which allChars joins; the letter sets leave out I, O and l.
 */
namespace UserManagement
{
    public class PasswordOptions
    {
        public int MinimumLength = 8;
        public int MaximumLength = 8;
        public int RequireUppercaseCount = 1;
        public int RequireLowercaseCount = 1;
        public int RequireDigitCount = 1;
        public int RequireNonAlphanumericCount = 1;
        public string Uppercase = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        public string Lowercase = "abcdefghijkmnopqrstuvwxyz";
        public string Digit = "0123456789";
        public string NonAlphanumeric = "!#$%&*+-=?@_";
        public string allChars => Uppercase + Lowercase + Digit + NonAlphanumeric;
    }
}
