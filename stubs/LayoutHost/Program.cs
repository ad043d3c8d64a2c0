// Stand-in for the card-layout designer that hosts the plug-in, which is not on these machines. It does
// the host's part and no more: registers the plug-in as regasm would, finds it from the registry,
// opens its properties dialog and has it draw one layout object onto a card.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EPIBUILDER;
using Microsoft.Win32;

namespace LayoutHost
{
    /// <summary>
    /// Main dispatches on the first argument. Register and unregister call the plug-in assembly's
    /// marked static methods, then print each GUID under the plug-in key with its Name. Draw takes
    /// the first type whose braced GUID names a registered key and that implements the barcode
    /// interface, parses the options and can run its properties dialog. It then draws onto a white
    /// card with a 40-pixel margin, passing the same property set to both calls.
    /// </summary>
    static class Program
    {
        const string PLUGINSKEY = @"SOFTWARE\CalveRio Systems\EPIBUILDER\6\BarcodePlugins";
        const int CARDMARGIN = 40;
        const string USAGE = "usage: LayoutHost register | unregister | draw OUT.png TEXT [--size W H] [--rotation N] [--justify LR TB] [--fill RRGGBB] [--field NAME] [--properties]";

        static readonly Assembly PluginAssembly = Assembly.Load("EPILayBarQRCode");

        [STAThread]
        static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "register":
                    CallRegistrationFunctions(typeof(ComRegisterFunctionAttribute));
                    return 0;
                case "unregister":
                    CallRegistrationFunctions(typeof(ComUnregisterFunctionAttribute));
                    return 0;
                case "draw" when args.Length >= 3:
                    return Draw(args[1], args[2], args.Skip(3).ToArray());
                default:
                    Console.Error.WriteLine(USAGE);
                    return 2;
            }
        }

        /// <summary>
        /// What regasm does: calls each public static method marked with the attribute, with its type;
        /// then lists the barcode plug-ins that the registry names.
        /// </summary>
        static void CallRegistrationFunctions(Type attribute)
        {
            foreach (Type type in PluginAssembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.IsDefined(attribute, false)))
                {
                    // Unlike regasm, which also writes the class's COM registration before calling
                    // these methods, only the marked methods run here, so nothing is registered
                    // for COM creation; FindPlugin creates the class with Activator instead.
                    method.Invoke(null, new object[] { type });
                }
            }
            foreach (string guid in RegisteredPlugins())
            {
                Console.WriteLine("{0} {1}", guid, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + PLUGINSKEY + @"\" + guid, "Name", null));
            }
        }

        /// <summary>
        /// The GUIDs that name the registered barcode plug-ins.
        /// </summary>
        static string[] RegisteredPlugins()
        {
            using (RegistryKey plugins = Registry.LocalMachine.OpenSubKey(PLUGINSKEY))
            {
                return plugins == null ? new string[0] : plugins.GetSubKeyNames();
            }
        }

        /// <summary>
        /// The registered plug-in whose GUID names a class of the plug-in's assembly, or null.
        /// </summary>
        static IEPILayoutBarcodePI FindPlugin()
        {
            Type type = RegisteredPlugins()
                .SelectMany(guid => PluginAssembly.GetTypes().Where(t => "{" + t.GUID.ToString().ToUpper() + "}" == guid.ToUpper()))
                .FirstOrDefault(t => typeof(IEPILayoutBarcodePI).IsAssignableFrom(t));
            return type == null ? null : (IEPILayoutBarcodePI)Activator.CreateInstance(type);
        }

        static int Draw(string outFile, string text, string[] options)
        {
            IEPILayoutBarcodePI plugin = FindPlugin();
            if (plugin == null)
            {
                Console.Error.WriteLine("No barcode plug-in is registered.");
                return 1;
            }
            Console.WriteLine(plugin.BarcodeName);

            int width = 300, height = 300, rotation = 0, justificationLR = 0, justificationTB = 0, fillColor = 0;
            bool fill = false, properties = false;
            string sampleText = text, fieldName = "";
            IGAFieldSet textData = null;
            IGAFieldSet propertySet = new GAFieldSet();
            for (int i = 0; i < options.Length; i++)
            {
                switch (options[i])
                {
                    case "--size":
                        width = int.Parse(options[++i]);
                        height = int.Parse(options[++i]);
                        break;
                    case "--rotation":
                        rotation = int.Parse(options[++i]);
                        break;
                    case "--justify":
                        justificationLR = int.Parse(options[++i]);
                        justificationTB = int.Parse(options[++i]);
                        break;
                    case "--fill":
                        fill = true;
                        fillColor = ColorTranslator.ToWin32(Color.FromArgb(Convert.ToInt32(options[++i], 16)));
                        break;
                    case "--field":
                        fieldName = options[++i];
                        object value = text;
                        textData = new GAFieldSet();
                        textData.Add(fieldName, ref value);
                        sampleText = "";
                        break;
                    case "--properties":
                        properties = true;
                        break;
                    default:
                        Console.Error.WriteLine(USAGE);
                        return 2;
                }
            }

            if (properties)
            {
                using (Form hostWindow = new Form { Text = "Layout host" })
                {
                    hostWindow.Show();
                    // The host passes the object's size in twips, 15 to a pixel at 96 DPI.
                    plugin.PropertiesUI(hostWindow.Handle.ToInt32(), width * 15, height * 15, rotation, ref propertySet);
                }
            }

            using (Bitmap card = new Bitmap(width + 2 * CARDMARGIN, height + 2 * CARDMARGIN))
            {
                using (Graphics graphics = Graphics.FromImage(card))
                {
                    graphics.Clear(Color.White);
                }
                using (DeviceContext deviceContext = new DeviceContext(card))
                {
                    plugin.Draw(deviceContext.Handle, CARDMARGIN, CARDMARGIN, CARDMARGIN + width, CARDMARGIN + height, fill, fillColor,
                        rotation, justificationLR, justificationTB, sampleText, fieldName, textData, ref propertySet);
                }
                card.Save(outFile, System.Drawing.Imaging.ImageFormat.Png);
            }
            Console.WriteLine("Wrote {0}", outFile);
            return 0;
        }
    }
}
