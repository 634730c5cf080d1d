using System;
using System.Windows.Forms;

namespace SqlRunner
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SqlRunner form = new SqlRunner();
            try
            {
                Application.Run(form);
            }
            catch (ObjectDisposedException) when (form.IsDisposed)
            {
                // Under Mono, Run touches the form again after its Load, where a hidden run has
                // already closed it: the run is over by then.
            }
        }
    }
}
