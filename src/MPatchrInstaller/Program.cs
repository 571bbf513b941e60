/*
 * Runs the installer form with the command-line arguments on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace MPatchrInstaller
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new MPatchrInstaller(args));
        }
    }
}
