/*
 * Fetches an access token from a local named pipe and prints it to standard output as JSON, for a
 * calling process to read. The factory ignores its arguments, and this operation opts out of the
 * administrator check.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace TimeBackAgentCLI.Operations;

internal class AuthenticateOperationFactory : IOperationFactory {
    public IOperation Create(string[] args) => new AuthenticateOperation();
}

internal class AuthenticateOperation : IOperation {
    public bool RequireAdminPrivilege() => false;

    public void Perform() {
        const string pipeName = "Zenratec.Hdp.TimeBackAgent";
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.In);
        // Connect throws a TimeoutException if no server accepts within 30 seconds.
        pipe.Connect(TimeSpan.FromSeconds(30));
        using var reader = new StreamReader(pipe);
        // Reads until the server closes its end, so the whole pipe content is taken as the token.
        var accessToken = reader.ReadToEnd();
        if (string.IsNullOrEmpty(accessToken))
            throw new InvalidOperationException("Got an empty access token.");
        Console.WriteLine(JsonSerializer.Serialize(new { AccessToken = accessToken }));
    }
}
