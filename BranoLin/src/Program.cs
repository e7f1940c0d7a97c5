using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Windows.Forms;

namespace BranoLin
{
    /// <summary>
    /// Start of the diagnostics utility.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// -p PATH package path, -f N filter (decimal), -d DATE start date (sortable format),
        /// -s silent, -b embedded and silent.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            String strFile = "";
            UInt32 uiFilter = UInt32.MaxValue;
            DateTime dtFilter = DateTimePicker.MinimumDateTime;
            bool bSilent = false;
            bool bEmbedded = false;

            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-p":
                            strFile = args[++i];
                            break;
                        case "-f":
                            uiFilter = UInt32.Parse(args[++i], CultureInfo.InvariantCulture);
                            break;
                        case "-d":
                            dtFilter = DateTime.Parse(args[++i], CultureInfo.InvariantCulture);
                            break;
                        case "-s":
                            bSilent = true;
                            break;
                        case "-b":
                            bEmbedded = bSilent = true;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            BranoLin form = new BranoLin(ref strFile, uiFilter, ref dtFilter, bSilent, bEmbedded);
            // A silent run goes to the tray while it loads: it starts out of the taskbar, so that the
            // window is not made anew while it is first shown.
            form.ShowInTaskbar = !bSilent;
            Application.Run(form);
        }

        /// <summary>
        /// Whether the process runs elevated.
        /// </summary>
        public static bool IsRunAsAdmin()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Start this executable again elevated, with the given arguments.
        /// </summary>
        /// <param name="bWait">Wait for the elevated copy to end</param>
        /// <param name="args">Arguments, or null</param>
        /// <returns>true when the copy was started, false when it could not be</returns>
        public static bool RunAsAdmin(bool bWait, String[] args)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath);
                info.UseShellExecute = true;
                info.Verb = "runas";
                if (args != null)
                {
                    info.Arguments = String.Join(" ", Array.ConvertAll(args, s => s.Contains(" ") ? "\"" + s + "\"" : s));
                }
                using (Process process = Process.Start(info))
                {
                    if (bWait)
                    {
                        process.WaitForExit();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return false;
            }
        }
    }
}
