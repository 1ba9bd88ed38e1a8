/*
 * Counts running processes that have loaded a module with a given file name, compared
 * case-insensitively. Processes whose module list cannot be read are skipped.
 */
using System;
using System.Diagnostics;

namespace AutoupdateClient
{
    static class PsApiHelper
    {
        // Anzahl der laufenden Prozesse, die ein Modul (Programm oder Bibliothek) dieses Namens geladen haben
        public static int FindProcessModule(string strModuleName)
        {
            int iCount = 0;
            foreach (Process proc in Process.GetProcesses())
            {
                try
                {
                    foreach (ProcessModule module in proc.Modules)
                    {
                        if (string.Equals(module.ModuleName, strModuleName, StringComparison.OrdinalIgnoreCase))
                        {
                            iCount++;
                            // Stops at the first match, so a process counts once even if the name
                            // appears in several modules.
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Module nicht lesbar => Prozess überspringen
                }
                finally
                {
                    // Releases each process object's resources, whether it matched, failed or
                    // neither.
                    proc.Close();
                }
            }
            return iCount;
        }
    }
}
