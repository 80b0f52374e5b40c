/*
 * Collects every rule a password breaks instead of stopping at the first, so an empty list means
 * it passed; a null password returns only the null message. For "abc" the list holds four errors:
 * length, uppercase, number and special character.
 */
using System.Text.RegularExpressions;

namespace obrono.lib.helpers.Helpers.General
{
    public class ValidatePassword
    {
        public static List<string> GetPasswordErrors(string password)
        {
            List<string> erros = new List<string>();
            if (password == null)
            {
                erros.Add("Password cannot be null.");
                return erros;
            }
            if (password.Length < 10)
            {
                erros.Add("Password must be at least 10 characters long.");
            }
            // [A-Z] matches only ASCII letters, so an accented capital such as É does not count.
            if (!Regex.IsMatch(password, "[A-Z]"))
            {
                erros.Add("Password must contain at least one uppercase letter.");
            }
            if (!Regex.IsMatch(password, "[a-z]"))
            {
                erros.Add("Password must contain at least one lowercase letter.");
            }
            if (!Regex.IsMatch(password, "\\d"))
            {
                erros.Add("Password must contain at least one number.");
            }
            // Only the listed punctuation counts; characters like _ or + do not.
            if (!Regex.IsMatch(password, "[!@#$%^&*(),.?\\-{}[\\]|\\\\/]"))
            {
                erros.Add("Password must contain at least one special character.");
            }
            if (password.Contains(" "))
            {
                erros.Add("Password must not contain spaces.");
            }

            return erros;
        }
    }
}
