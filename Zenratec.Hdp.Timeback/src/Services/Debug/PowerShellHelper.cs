/*
 * Runs a command on a shared PowerShell session and sends its text output to a file, creating the
 * file's folder first.
 */
using Zenratec.Hdp.Timeback.Utils;
using System;
using System.IO;

namespace Zenratec.Hdp.Timeback.Services.Debug
{
    class PowerShellHelper
    {
        private PowerShell ps;

        public PowerShellHelper(PowerShell ps)
        {
            this.ps = ps;
        }

        public void ExecuteAndDump(string command, string fileName)
        {
            var scriptDir = Directory.GetParent(fileName);
            if (!scriptDir.Exists)
            {
                scriptDir.Create();
            }

            // Doubling single quotes escapes them inside PowerShell's single-quoted path.
            ps.Execute(command + " | Out-File '" + fileName.Replace("'", "''") + "'");
        }
    }
}
