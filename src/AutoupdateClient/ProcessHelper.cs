/*
 * Runs an external program with no shell and no window and returns its exit code. A failure to
 * start is passed to the caller, and the process handle is closed in every case.
 */
using System;
using System.Diagnostics;

namespace AutoupdateClient
{
    static class ProcessHelper
    {
        public static int ExecuteCommandLine(ref string strWorkingDir, ref string strCmdline, string strArguments)
        {
            int result = 0;
            Process proc = new Process();
            try
            {
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.FileName = strCmdline;
                proc.StartInfo.Arguments = strArguments;
                proc.StartInfo.WorkingDirectory = strWorkingDir;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                // This wait has no timeout, so the caller stays blocked until the child program
                // ends.
                proc.WaitForExit();
                result = proc.ExitCode;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                proc.Close();
            }
            return result;
        }
    }
}
