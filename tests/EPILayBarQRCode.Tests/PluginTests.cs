/*
 * Checks the plug-in's registry entry, its properties dialog and its choice of language against
 * the real registry, thread culture and window system, saving any shared state first and restoring
 * it in finally. ShowProperties drives the dialog from a WinForms timer on the test thread:
 * PropertiesUI does not return while the dialog is up, so the timer's ticks, raised through the
 * thread's message loop, read the controls, make choices and press a button.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalveRio.EPIBuilder.EPILayBarQRCode;
using EPIBUILDER;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the thread's UI culture and the window system.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EPILayBarQRCode.Tests
{
    public class PluginTests
    {
        const string LanguageKey = @"SOFTWARE\CalveRio Systems\EPIBUILDER\6";

        [Fact]
        public void RegisterWritesNameAndUnregisterRemovesKey()
        {
            const string key = LanguageKey + @"\BarcodePlugins\{5C1E4D94-6C5E-4F27-8F16-D5E16D9AD580}";
            // Records whether the plug-in was registered before, so the finally can put it back;
            // the test needs write access to HKLM.
            bool wasRegistered = Registry.LocalMachine.OpenSubKey(key) != null;
            try
            {
                Plugin.RegisterFunction(typeof(Plugin));
                Assert.Equal("QR Code", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, "Name", null));
                Plugin.UnregisterFunction(typeof(Plugin));
                Assert.Null(Registry.LocalMachine.OpenSubKey(key));
                // A second unregister, with the key already gone, must not throw.
                Plugin.UnregisterFunction(typeof(Plugin));
            }
            finally
            {
                if (wasRegistered) Plugin.RegisterFunction(typeof(Plugin));
            }
        }

        [Fact]
        public void PropertiesDialogShowsStoredValuesAndStoresChoiceOnOk()
        {
            IGAFieldSet properties = new GAFieldSet();
            // From an empty set the dialog shows Medium and margin 1; picking indexes 3 and 4 and
            // pressing OK adds ErrorCorrection and Margin, in that order, holding those int
            // indexes.
            Assert.Equal(new[] { "Medium", "1" }, ShowProperties(new Plugin(), properties, 3, 4, "btnOK").Take(2));
            Assert.Equal(new[] { "ErrorCorrection", "Margin" }, Enumerable.Range(0, properties.Count).Select(i => properties.Item(i).Name));
            Assert.Equal(new object[] { 3, 4 }, new[] { properties.get_Value("ErrorCorrection"), properties.get_Value("Margin") });

            // Stored 3 and 4 come back as High and 4; after this second OK and a Cancel there are
            // still two entries, so OK updates existing names rather than adding them again, and
            // Cancel changes nothing.
            Assert.Equal(new[] { "High", "4" }, ShowProperties(new Plugin(), properties, 0, 2, "btnOK").Take(2));
            ShowProperties(new Plugin(), properties, 1, 1, "btnCancel");
            Assert.Equal(2, properties.Count);
            Assert.Equal(new object[] { 0, 2 }, new[] { properties.get_Value("ErrorCorrection"), properties.get_Value("Margin") });
        }

        /// <summary>
        /// The user value wins over the machine's: FR gives fr, esn gives es despite the machine's
        /// FR, an empty user value falls through to FR, and with neither set the culture is en-US.
        /// </summary>
        [Theory]
        [InlineData("FR", null, "fr", "Faible|Moyen|Quartile|Élevé;Correction d'erreur :;Marge :;OK;Annuler;Propriétés du code QR")]
        [InlineData("esn", "FR", "es", "Bajo|Medio|Cuartil|Alto;Corrección de errores:;Margen:;Aceptar;Cancelar;Propiedades del código QR")]
        [InlineData("", "FR", "fr", "Faible|Moyen|Quartile|Élevé;Correction d'erreur :;Marge :;OK;Annuler;Propriétés du code QR")]
        [InlineData(null, null, "en-US", "Low|Medium|Quartile|High;Error correction:;Margin:;OK;Cancel;QR Code Properties")]
        public void LanguageComesFromUserSettingThenMachineSetting(string user, string machine, string culture, string dialogTexts)
        {
            RegistryKey[] hives = { Registry.CurrentUser, Registry.LocalMachine };
            // GetValue gives null for an absent value, and PutLanguage deletes on null, so the
            // finally restores absence too.
            object[] saved = hives.Select(hive => Registry.GetValue(hive.Name + @"\" + LanguageKey, "Language", null)).ToArray();
            // Constructing the plug-in sets the thread's UI culture, as checked below, so it is
            // saved and restored.
            CultureInfo savedCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                PutLanguage(hives[0], user);
                PutLanguage(hives[1], machine);
                Plugin plugin = new Plugin();
                Assert.Equal(culture, Thread.CurrentThread.CurrentUICulture.Name);
                // Skip(2) drops the selected level and margin, leaving the levels joined by | and
                // then the labels, buttons and title joined by semicolons.
                Assert.Equal(dialogTexts, string.Join(";", ShowProperties(plugin, new GAFieldSet(), 1, 1, "btnCancel").Skip(2)));
            }
            finally
            {
                PutLanguage(hives[0], saved[0]);
                PutLanguage(hives[1], saved[1]);
                Thread.CurrentThread.CurrentUICulture = savedCulture;
            }
        }

        static void PutLanguage(RegistryKey hive, object value)
        {
            using (RegistryKey key = hive.CreateSubKey(LanguageKey))
            {
                // DeleteValue with false does not throw when the value is absent.
                if (value == null) key.DeleteValue("Language", false);
                else key.SetValue("Language", value);
            }
        }

        /// <summary>
        /// Opens PropertiesUI over a host window; once the dialog shows, records its texts (the
        /// selected error correction and margin, the levels offered, the labels and the title),
        /// picks the given items and presses the given button.
        /// </summary>
        static string[] ShowProperties(IEPILayoutBarcodePI plugin, IGAFieldSet properties, int errorCorrection, int margin, string button)
        {
            string[] shown = null;
            Exception failure = null;
            using (Form host = new Form())
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    Form form = Application.OpenForms.OfType<PropertyForm>().FirstOrDefault();
                    // Ticks every 50 ms until the dialog exists and is visible, then stops so the
                    // checks run once.
                    if (form == null || !form.Visible) return;
                    timer.Stop();
                    try
                    {
                        // Controls are found by name; a missing one gives null and fails when its
                        // Text is read, which the catch records.
                        ComboBox levels = (ComboBox)form.Controls["cbErrorCorrection"], margins = (ComboBox)form.Controls["cbMargin"];
                        shown = new[] { levels.Text, margins.Text, string.Join("|", levels.Items.Cast<string>()),
                            form.Controls["label1"].Text, form.Controls["label2"].Text, form.Controls["btnOK"].Text, form.Controls["btnCancel"].Text, form.Text };
                        levels.SelectedIndex = errorCorrection;
                        margins.SelectedIndex = margin;
                        ((Button)form.Controls[button]).PerformClick();
                    }
                    catch (Exception e)
                    {
                        // Closing the dialog lets PropertiesUI return instead of waiting for a
                        // button nobody presses; the exception is rethrown once it has.
                        failure = e;
                        form.Close();
                    }
                };
                timer.Start();
                // 4320 twips are 288 pixels at 15 twips to the pixel.
                plugin.PropertiesUI(host.Handle.ToInt32(), 4320, 4320, 0, ref properties);
            }
            if (failure != null) throw failure;
            // Null if the dialog never became visible before PropertiesUI returned.
            return shown;
        }
    }
}
