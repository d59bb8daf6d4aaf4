/*
 * Builds a Serilog logger that writes to a size-rolled file under the ProgramData agent logs
 * folder and wraps it in DefaultLogger. The minimum level is read once from a LocalMachine
 * registry value when the logger is created.
 */
namespace Zenratec.Hdp.Timeback.Common
{
    using System;
    using Microsoft.Win32;
    using Serilog;
    using Serilog.Events;

    /// <summary>
    /// Logger factory.
    /// </summary>
    public static class LoggerFactory
    {
        /// <summary>
        /// Create a new logger.
        /// </summary>
        /// <param name="filename">Filename.</param>
        /// <returns>Logger.</returns>
        public static ILogger CreateLogger(string filename)
        {
            string path = Environment.GetEnvironmentVariable("ProgramData")!;
            path += @"\ZENRATEC\HDP\Timeback\Agent\logs\";
            path += filename;

            string template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

            // Files roll only on size, at 10L * 1024 * 1024 = 10,485,760 bytes, and just the three
            // newest files are kept.
            LoggerConfiguration configuration = new LoggerConfiguration().WriteTo.File(
                path: path,
                rollingInterval: RollingInterval.Infinite,
                retainedFileCountLimit: 3,
                fileSizeLimitBytes: 10L * 1024 * 1024,
                rollOnFileSizeLimit: true,
                outputTemplate: template);

            using (RegistryKey? regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENRATEC\HDP\TimeBack\Agent"))
            {
                // A missing key or value, or a value that is not an int, gives 0. A value of 4 or
                // more enables Debug; anything lower, such as 3, gives Information.
                int logLevel = regKey?.GetValue("LogLevel", 0) as int? ?? 0;
                if (logLevel >= 4)
                {
                    configuration.MinimumLevel.Debug();
                }
                else
                {
                    configuration.MinimumLevel.Information();
                }
            }

            return new DefaultLogger(configuration.CreateLogger());
        }
    }
}
