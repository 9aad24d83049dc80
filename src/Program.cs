using System;
using System.Threading;
using System.Windows.Forms;

namespace Continuum
{
    internal static class Program
    {
        /// <summary>
        /// One window per user: a second start brings the running window forward and exits.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool created;
            using (Mutex single = new Mutex(true, "Continuum-" + Environment.UserName, out created))
            {
                if (!created)
                {
                    NativeMethods.ActivateRunning();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
