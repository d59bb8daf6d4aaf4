/*
 * Declares lookups for services and typed loggers selected by a generic type argument.
 */
using Serilog;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Zenratec.Hdp.Timeback
{
    interface IApplicationDelegate
    {
        T GetService<T>() where T : notnull;
        ILogger<T> GetLogger<T>() where T : notnull;
    }
}
