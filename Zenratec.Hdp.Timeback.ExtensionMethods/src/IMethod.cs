namespace Zenratec.Hdp.Timeback.ExtensionMethods;

/// <summary>
/// An extension method invoked by name.
/// </summary>
public interface IMethod
{
    /// <summary>
    /// Invoke the method.
    /// </summary>
    /// <param name="args">The arguments, usually JSON.</param>
    /// <returns>The output, or null.</returns>
    string Invoke(string args);
}

/// <summary>
/// A method whose result is posted after an asynchronous invocation.
/// </summary>
public interface IAsynchronousMethod : IMethod
{
    void PostResult(bool success, string output);
}

/// <summary>
/// A method whose output is streamed over a websocket.
/// </summary>
public interface IWebsocketMethod
{
    IDataReceiver Invoke(string args);
}

/// <summary>
/// Hands on the data of a websocket method, one chunk per call.
/// </summary>
public interface IDataReceiver
{
    /// <summary>
    /// Wait for the next chunk.
    /// </summary>
    /// <param name="data">The chunk received.</param>
    /// <returns>false when no more data will come.</returns>
    bool ReceiveData(ref string data);
}

/// <summary>
/// A method-specific error, reported as a failed result.
/// </summary>
public class InvocationException(string message) : Exception(message);
