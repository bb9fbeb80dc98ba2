using System.Text;

namespace ValleNor.Launcher.Services.DaysGone
{
    public static class DgmpNick
    {
        public const int MinLength = 3;

        public const int MaxLength = 24;

        public static string From(string accountName)
        {
            StringBuilder stringBuilder;
            stringBuilder = new StringBuilder();
            int num;
            num = 0;
            foreach (Rune item in (accountName ?? string.Empty).Trim().EnumerateRunes())
            {
                if (num == 24)
                {
                    break;
                }

                stringBuilder.Append(IsAllowed(item) ? item.ToString() : "_");
                num++;
            }

            for (; num < 3; num++)
            {
                stringBuilder.Append('_');
            }

            return stringBuilder.ToString();
        }

        private static bool IsAllowed(Rune rune)
        {
            return Rune.IsLetterOrDigit(rune) || (rune.IsAscii && "_-.[]()".Contains((char)rune.Value));
        }
    }
}
