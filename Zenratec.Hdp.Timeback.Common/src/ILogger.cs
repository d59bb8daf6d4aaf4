namespace Zenratec.Hdp.Timeback.Common
{
    using System;

    /// <summary>
    /// Logger.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Log an error.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="exception">Exception.</param>
        void Error(string message, Exception exception = null);

        /// <summary>
        /// Log a warning.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="exception">Exception.</param>
        void Warning(string message, Exception exception = null);

        /// <summary>
        /// Log an info.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="exception">Exception.</param>
        void Info(string message, Exception exception = null);

        /// <summary>
        /// Log a debug message.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="exception">Exception.</param>
        void Debug(string message, Exception exception = null);
    }
}
