/*
 * Interactively asks for the NAS URL, username, password and an optional 2FA code, then logs in
 * through the HDP proxy service. ReadLine reads input key by key, masks the password, and refuses
 * an empty entry unless the field is optional. The SSL verification setting comes from the stored
 * HDP info. The class keeps the interface default for RequireAdminPrivilege, so Main demands
 * administrator rights.
 */
using System.Text;
using Zenratec.Hdp.Timeback;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace TimeBackAgentCLI.Operations;

internal class LoginOperationFactory : IOperationFactory {
    public IOperation Create(string[] args) => new LoginOperation();
}

internal class LoginOperation : IOperation {
    public void Perform() {
        Console.Write("NAS URL: ");
        var url = ReadLine();
        Console.Write("Username: ");
        var username = ReadLine();
        Console.Write("Password: ");
        var password = ReadLine(true);
        Console.Write("2FA security code (optional): ");
        var securityCode = ReadLine(optional: true);
        try {
            var hdpProxyService = Application.GetService<IHdpProxyService>();
            using var db = new AppDbContext();
            // SingleOrDefault yields null when no HdpInfo row exists, which gives VerifySsl true.
            // More than one row throws.
            hdpProxyService.Login(new HdpLoginRequest {
                Url = url, Username = username, Password = password,
                SecurityCode = securityCode, VerifySsl = db.HdpInfo.SingleOrDefault()?.VerifySsl ?? true, Bmr = true
            });
            Console.WriteLine("Logged in successfully.");
        } catch (Exception) {
            // The error is rethrown after this message, so Main also prints the exception and sets
            // exit code 1.
            Console.Error.WriteLine("Failed to log in to HDP.");
            throw;
        }
    }

    private string ReadLine(bool mask = false, bool optional = false) {
        var sb = new StringBuilder();
        while (true) {
            // Reads without echo. The code echoes printable keys itself, or '*' when masking.
            var c = Console.ReadKey(true);
            if (!char.IsControl(c.KeyChar)) {
                sb.Append(c.KeyChar);
                Console.Write(mask ? '*' : c.KeyChar);
            } else if (c.Key == ConsoleKey.Backspace) {
                // Backspace, space, backspace erases the last echoed character. Backspace on an
                // empty buffer does nothing.
                if (sb.Length > 0) {
                    sb.Remove(sb.Length - 1, 1);
                    Console.Write("\b \b");
                }
            } else if (c.Key == ConsoleKey.Enter && (optional || sb.Length > 0)) {
                // Reached only for Enter when the field is optional or already has text. Enter on
                // an empty required field, and every other control key, is ignored.
                break;
            }
        }

        Console.WriteLine();
        return sb.ToString();
    }
}
