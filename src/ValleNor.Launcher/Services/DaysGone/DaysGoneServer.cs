using System.Text.RegularExpressions;

namespace ValleNor.Launcher.Services.DaysGone
{
    public static partial class DaysGoneServer
    {
        private static string SavedFile => Path.Combine(ValleNor.Launcher.Infrastructure.AppPaths.LauncherDirectory, "daysgone_server.txt");

        [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9.\\-]{0,252}(:\\d{1,5})?$")]
        private static partial Regex AddressPattern();

        public static string Resolve()
        {
            string saved;
            saved = ReadSaved();
            if (saved == null || !IsValid(saved))
            {
                return "203.0.113.10:7777";
            }

            return WithPort(saved);
        }

        public static string SavedText => ReadSaved() ?? string.Empty;

        public static bool IsValid(string text)
        {
            string text2;
            text2 = text.Trim();
            if (!AddressPattern().IsMatch(text2))
            {
                return false;
            }

            int num;
            num = text2.LastIndexOf(':');
            if (num < 0)
            {
                return true;
            }

            int result;
            return int.TryParse(text2.Substring(num + 1), out result) && result >= 1 && result <= 65535;
        }

        public static bool TrySave(string text)
        {
            string text2;
            text2 = (text ?? string.Empty).Trim();
            try
            {
                if (text2.Length == 0)
                {
                    if (File.Exists(SavedFile))
                    {
                        File.Delete(SavedFile);
                    }

                    return true;
                }

                if (!IsValid(text2))
                {
                    return false;
                }

                Directory.CreateDirectory(ValleNor.Launcher.Infrastructure.AppPaths.LauncherDirectory);
                File.WriteAllText(SavedFile, text2);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string WithPort(string value)
        {
            if (!value.Contains(':'))
            {
                return $"{value}:{7777}";
            }

            return value;
        }

        private static string ReadSaved()
        {
            try
            {
                if (!File.Exists(SavedFile))
                {
                    return null;
                }

                string text;
                text = File.ReadAllText(SavedFile).Trim();
                return (text.Length != 0) ? text : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
