using System;
using System.Windows.Forms;

namespace TestApplication
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }
    }
}
