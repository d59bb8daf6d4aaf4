/*
 * Deletes the agent's Uninstall key under HKLM, starts uninstallation through the method looked up
 * as "uninstall", then waits for that key to exist again. Administrator rights are required.
 */
using Microsoft.Win32;
using Zenratec.Hdp.Timeback.ExtensionMethods;

namespace TimeBackAgentCLI.Operations;

internal class UninstallOperationFactory : IOperationFactory {
    public IOperation Create(string[] args) => new UninstallOperation();
}

internal class UninstallOperation : IOperation {
    public bool RequireAdminPrivilege() => true;

    public void Perform() {
        const string keyPath = @"SOFTWARE\ZENRATEC\HDP\TimeBack\Agent\Uninstall";
        // Passing false means a missing key is not an error.
        Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);

        var uninstallMethod = Methods.GetMethod("uninstall");
        uninstallMethod.Invoke(null);

        const int maxWaitCount = 10;
        // Polls once a second, up to 10 times. The first check that finds the key returns;
        // otherwise a TimeoutException follows after about 10 seconds.
        for (var i = 0; i < maxWaitCount; ++i) {
            Thread.Sleep(1_000);
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            if (key != null)
                return;
        }

        throw new TimeoutException("Uninstall process timed out.");
    }
}
