/*
 * Fills a TimebackInfo with this assembly's version and a build date taken from the assembly
 * file's last write time, through a chainable builder whose Build returns the same instance it has
 * been filling.
 */
using System;
using System.IO;
using System.Reflection;
using Zenratec.Hdp.Timeback.Models;

namespace Zenratec.Hdp.Timeback.Utils
{
    internal class TimebackInfoBuilder
    {
        public TimebackInfoBuilder AddVersionInfo(bool raw = false)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;
            DateTime buildDate = File.GetLastWriteTime(assembly.Location);
            // If this zone isn't found on the machine, the date stays in local time.
            if (TimeZoneInfo.TryFindSystemTimeZoneById("Taipei Standard Time", out var tz))
            {
                buildDate = TimeZoneInfo.ConvertTime(buildDate, tz);
            }
            if (raw)
            {
                output.Version = version.ToString();
                output.BuildDate = buildDate.ToString();
            }
            else
            {
                output.Version = $"{version.Major}.{version.Minor}.{version.Build}";
                output.BuildDate = buildDate.ToString("yyyy-MM-dd");
            }
            return this;
        }

        public TimebackInfo Build()
        {
            return output;
        }

        private TimebackInfo output = new TimebackInfo();
    }
}
