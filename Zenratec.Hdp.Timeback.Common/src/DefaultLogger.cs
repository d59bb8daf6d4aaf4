namespace Zenratec.Hdp.Timeback.Common
{
    using System;

    using Serilog;

    /// <summary>
    /// Default logger.
    /// </summary>
    public sealed class DefaultLogger : ILogger, IDisposable
    {
        /// <summary>
        /// Backing logger.
        /// </summary>
        private Serilog.ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultLogger"/> class.
        /// </summary>
        /// <param name="logger">Logger.</param>
        public DefaultLogger(Serilog.ILogger logger)
        {
            // Takes ownership of the backing logger: disposing this wrapper also disposes it when
            // it implements IDisposable, so a shared logger should not be passed in.
            this.logger = logger;
        }

        /// <summary>
        /// Dispose of resources.
        /// </summary>
        public void Dispose()
        {
            (this.logger as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Log an error.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="exception">Exception.</param>
        public void Error(string message, Exception exception = null)
        {
            // A null exception goes to the message-only overload, so no empty exception block is
            // rendered under the message.
            if (exception == null)
            {
                this.logger.Error(message);
                return;
            }

            // The message is used as a Serilog message template, so braces in it are parsed as
            // properties rather than printed literally.
            this.logger.Error(exception, message);
        }

        /// <summary>
        /// Log a warning.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="exception">Exception.</param>
        public void Warning(string message, Exception exception = null)
        {
            // Same null split as Error, but at Warning level.
            if (exception == null)
            {
                this.logger.Warning(message);
                return;
            }

            this.logger.Warning(exception, message);
        }

        /// <summary>
        /// Log an info.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="exception">Exception.</param>
        public void Info(string message, Exception exception = null)
        {
            // Info maps to Serilog's Information level, which the factory always keeps enabled.
            if (exception == null)
            {
                this.logger.Information(message);
                return;
            }

            this.logger.Information(exception, message);
        }

        /// <summary>
        /// Log a debug message.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="exception">Exception.</param>
        public void Debug(string message, Exception exception = null)
        {
            // Debug entries are dropped unless the factory enabled the Debug minimum level.
            if (exception == null)
            {
                this.logger.Debug(message);
                return;
            }

            this.logger.Debug(exception, message);
        }
    }
}
