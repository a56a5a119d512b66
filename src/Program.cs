/*
 * Chooses a mode from the arguments. --policy-test runs only the URL checks and exits 0 or 11, and
 * --self-test opens a hidden offline shell. No arguments opens the normal window, and anything
 * else exits 64. Otherwise the exit code is the shell's Result, read after its message loop ends.
 */
using System;
using System.Windows.Forms;

namespace Calvitec
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            bool smoke = args.Length == 1 && args[0] == "--self-test";
            // Network-free: validate the entire URL policy and exit.
            if (args.Length == 1 && args[0] == "--policy-test")
                return Navigation.Test() ? 0 : 11;
            if (args.Length != 0 && !smoke) return 64;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (Shell shell = new Shell(smoke))
            {
                Application.Run(shell);
                return shell.Result;
            }
        }
    }
}
