/*
 * Stand-in for CDNetWrapper.AdminSrv, the outside service that runs administrative command lines
 * for the program. Here it starts the command's first word as the program, hands it the rest as
 * arguments and waits for it to exit.
 */
using System.Diagnostics;

namespace CDNetWrapper
{
    public static class AdminSrv
    {
        public static void ExecuteCommand(string commandLine)
        {
            string[] parts = commandLine.Split(new char[] { ' ' }, 2);
            ProcessStartInfo psi = new ProcessStartInfo(parts[0], parts.Length > 1 ? parts[1] : "");
            psi.UseShellExecute = false;
            using (Process process = Process.Start(psi))
            {
                process.WaitForExit();
            }
        }
    }
}
