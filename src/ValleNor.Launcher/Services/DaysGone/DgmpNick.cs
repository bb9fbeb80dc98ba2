/*
 * Turns an account name into a dgmp nickname of 3 to 24 Unicode scalar values. Letters, digits and
 * _-.[]() are kept, any other rune becomes an underscore, and short names are padded with
 * underscores.
 */
using System.Text;

namespace ValleNor.Launcher.Services.DaysGone
{
    public static class DgmpNick
    {
        public const int MinLength = 3;

        public const int MaxLength = 24;

        public static string From(string accountName)
        {
            StringBuilder nick = new StringBuilder();
            int length = 0;
            foreach (Rune rune in (accountName ?? string.Empty).Trim().EnumerateRunes())
            {
                if (length == MaxLength)
                {
                    break;
                }

                nick.Append(IsAllowed(rune) ? rune.ToString() : "_");
                length++;
            }

            // For example, "Al" becomes "Al_", and an empty or null name becomes "___".
            for (; length < MinLength; length++)
            {
                nick.Append('_');
            }

            return nick.ToString();
        }

        private static bool IsAllowed(Rune rune)
        {
            return Rune.IsLetterOrDigit(rune) || (rune.IsAscii && "_-.[]()".Contains((char)rune.Value));
        }
    }
}
