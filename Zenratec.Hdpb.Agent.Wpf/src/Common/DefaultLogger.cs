/*
 * Adapts a Serilog logger to the application's ILogger interface by mapping Error, Warning, Info
 * and Debug onto the matching Serilog levels.
 */
using Serilog;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

internal class DefaultLogger : ILogger
{
    private Serilog.ILogger logger;

    public DefaultLogger(Serilog.ILogger logger)
    {
        this.logger = logger;
    }
    
    /// <summary>
    /// When an exception is given, Serilog's exception overload is used and a newline is appended
    /// to the message; otherwise only the message is logged.
    /// </summary>
    public void Error(string message, System.Exception? e = null)
    {
        if (e == null)
            logger.Error(message);
        else
            logger.Error(e, message + "\n");
    }

    public void Warning(string message, System.Exception? e = null)
    {
        if (e == null)
            logger.Warning(message);
        else
            logger.Warning(e, message + "\n");
    }

    public void Info(string message, System.Exception? e = null)
    {
        if (e == null)
            logger.Information(message);
        else
            logger.Information(e, message + "\n");
    }

    public void Debug(string message, System.Exception? e = null)
    {
        if (e == null)
            logger.Debug(message);
        else
            logger.Debug(e, message + "\n");
    }
}
