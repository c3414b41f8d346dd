/*
 * Runs a Windows Forms message loop around the custom application context until that context ends.
 */
using System;
using System.Windows.Forms;

namespace Systray
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new MyCustomApplicationContext());
        }
    }
}
