/*
 * Chooses the current thread's UI culture from a Language registry value, checking the per-user
 * key first and the machine-wide key when the user value is missing or empty.
 */
using System.Threading;
using System.Globalization;
using Microsoft.Win32;

namespace EPIUtils
{
    static class SwitchLanguage
    {
        public static void SetLanguageFromRegistry()
        {
            string language;

            language = (string)(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\CalveRio Systems\\EPIBUILDER\\6", "Language", null));

            if (language == null || language == "")
            {
                language = (string)(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\CalveRio Systems\\EPIBUILDER\\6", "Language", null));
            }

            // Comparison ignores case through ToUpper: FR selects French, ESN selects Spanish, and
            // anything else, including no value at all, selects en-US.
            if (language != null && language.ToUpper() == "FR")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr");
            }
            else if (language != null && language.ToUpper() == "ESN")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("es");
            }
            else
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            }
        }
    }
}
