/*
 * Starts the application. Startup registers a resolver that loads the embedded NAudio assembly,
 * applies any staged library restore and writes default files from embedded resources when they
 * are missing. It then runs a runtime check and builds the main form behind a splash screen before
 * entering the message loop. Any startup exception is written to a log file, with the temp folder
 * as a fallback location, and reported in a message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AirRadioDemo.Forms;
using AirRadioDemo.Services;

namespace AirRadioDemo
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            try
            {
                // The resolver has to be registered before any type that depends on NAudio loads,
                // which means before `MainForm` is constructed.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAudioAssembly;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The staged restore runs before the defaults, so a restored library is not
                // replaced by the embedded default.
                ApplyStagedRestore();
                RestoreEmbeddedDefault("AirRadioDemo.Embedded.AirRadioLibrary.xml", "AirRadioLibrary.xml");
                RestoreEmbeddedDefault("AirRadioDemo.Embedded.StationLogo.jpg", "StationLogo.jpg");
                string securityMessage = RuntimeGateService.VerifyRuntimeShape();
                if (!string.IsNullOrEmpty(securityMessage))
                {
                    MessageBox.Show(securityMessage, "QUARANO PRO SECURITY", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                MainForm form;
                using (SplashForm splash = new SplashForm())
                {
                    splash.Show();
                    // `DoEvents` lets the splash screen paint, since the message loop is not
                    // running yet.
                    Application.DoEvents();
                    form = new MainForm();
                    Application.DoEvents();
                    splash.Close();
                }
                Application.Run(form);
            }
            catch (Exception ex)
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AirRadio-error.log");
                try { File.WriteAllText(logPath, ex.ToString()); }
                catch
                {
                    logPath = Path.Combine(Path.GetTempPath(), "AirRadio-error.log");
                    File.WriteAllText(logPath, ex.ToString());
                }
                MessageBox.Show("QUARANO PRO could not start.\n\n" + ex.Message + "\n\nDetails were saved to:\n" + logPath, "QUARANO PRO", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static Assembly ResolveEmbeddedAudioAssembly(object sender, ResolveEventArgs args)
        {
            // Returning null for any other assembly lets the runtime continue its normal
            // resolution. The NAudio assembly is loaded from the resource bytes.
            if (!args.Name.StartsWith("NAudio,", StringComparison.OrdinalIgnoreCase)) return null;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AirRadioDemo.Embedded.NAudio.dll"))
            {
                if (stream == null) return null;
                using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); return Assembly.Load(memory.ToArray()); }
            }
        }

        private static void ApplyStagedRestore()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string source = Path.Combine(root, "AirRadioLibrary.restore.xml");
            if (!File.Exists(source)) return;
            // The staged file overwrites the library and is then deleted, so each restore is
            // applied once.
            File.Copy(source, Path.Combine(root, "AirRadioLibrary.xml"), true);
            File.Delete(source);
        }

        private static void RestoreEmbeddedDefault(string resourceName, string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            // An existing file is never overwritten; only a missing one is recreated from the
            // resource.
            if (File.Exists(path)) return;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return;
                using (FileStream file = File.Create(path)) stream.CopyTo(file);
            }
        }
    }
}
