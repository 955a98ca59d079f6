/*
 * Starts the WinForms application, loading the bundled fonts before the main form is created and
 * run.
 */
using System;
using System.Windows.Forms;

namespace TexteVectorielApp
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            FontBootstrap.EnsureBundledFonts();

            Application.Run(new MainForm());
        }
    }
}
