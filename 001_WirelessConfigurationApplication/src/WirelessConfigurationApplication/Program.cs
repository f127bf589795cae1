/*
 * Starts a single-instance WinForms application and shows any exception in a message box. Main
 * hooks a handler for unhandled exceptions, then runs Form1 only if
 * MutexManager.SingleInstance.Start succeeds. Otherwise it brings the first instance forward and
 * exits.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Pelroria;
using System.Reflection;

namespace WirelessConfigurationApplication
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                // Registered before anything else runs, so exceptions not caught elsewhere also
                // reach ShowException.
                AppDomain.CurrentDomain.UnhandledException += NsiExceptionHandler;
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }

            try
            {
                // A false result means another instance holds the guard, so this process returns
                // early and never reaches Stop.
                if (!MutexManager.SingleInstance.Start())
                {
                    MutexManager.SingleInstance.ShowFirstInstance();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
            // Reached after Run returns or after a startup exception has been shown.
            MutexManager.SingleInstance.Stop();
        }

        internal static string GetAppName()
        {
            return ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute))).Title;
        }

        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
        }

        private static void NsiExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            ShowException((Exception)args.ExceptionObject);
        }

        internal static void ShowException(Exception e)
        {
            try
            {
                StringBuilder data = new StringBuilder();
                string n = Environment.NewLine;
                foreach (DictionaryEntry d in e.Data)
                {
                    data.Append($"{d.Key} : {d.Value}{n}");
                }

                MessageBox.Show($"{GetAppName()} Version {GetVersion()}{n}{n}{e}{n}{n}{(e.InnerException != null ? e.InnerException + n + n : string.Empty)}{data}", GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch
            {
                // Fallbacks for when the detailed message throws, for example when the assembly
                // has no title attribute and GetAppName dereferences null.
                try
                {
                    MessageBox.Show(e.ToString());
                }
                catch
                {
                    MessageBox.Show("The program has experienced an unknown error.");
                }
            }
        }
    }
}
