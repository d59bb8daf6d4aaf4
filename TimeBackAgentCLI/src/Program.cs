/*
 * Command-line entry point: the first argument picks an operation factory, and the remaining
 * arguments configure the operation. Main checks administrator membership when the operation asks
 * for it, then runs the operation. Every failure, including bad arguments, is printed to standard
 * error and ends with exit code 1.
 */
using System.Security.Principal;
using TimeBackAgentCLI.Operations;

namespace TimeBackAgentCLI;

internal interface IOperationFactory {
    IOperation Create(string[] args);
}

internal interface IOperation {
    void Perform();

    /// <summary>
    /// Used by any operation that does not declare its own, so operations require administrator
    /// rights unless they opt out.
    /// </summary>
    public bool RequireAdminPrivilege() => true;
}

public class Program {
    private static void Main(string[] args) {
        try {
            if (args.Length == 0)
                throw new ArgumentException("No argument provided.");

            IOperationFactory factory = args[0] switch {
                "--authenticate" => new AuthenticateOperationFactory(),
                "--login" => new LoginOperationFactory(),
                "--export-report" => new DebugReportOperationFactory(),
                "--uninstall" => new UninstallOperationFactory(),
                _ => throw new ArgumentException("Unrecognized command.")
            };
            // The command itself is dropped, so factories see only their own options. For example,
            // "--export-report --out dir" passes ["--out", "dir"].
            var operation = factory.Create(args.Skip(1).ToArray());

            if (operation.RequireAdminPrivilege()) {
                using var id = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(id);
                // Checks the current process identity against the built-in Administrators role.
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("Please run the program as administrator.");
            }

            operation.Perform();

            Environment.ExitCode = 0;
        } catch (Exception ex) {
            Console.Error.WriteLine(ex);
            Environment.ExitCode = 1;
        }
    }
}
