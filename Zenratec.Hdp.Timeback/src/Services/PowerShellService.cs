/*
 * Runs PowerShell commands on hosts borrowed from a pool that the service builds once with its own
 * logger. Each call awaits a free host, runs the command with the given timeout on it, and hands
 * the host back.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Services
{
    internal class PowerShellService : IPowerShellService
    {
        private ILogger<PowerShellService> logger;
        private PowerShellHostPool pool;

        public PowerShellService(ILogger<PowerShellService> logger)
        {
            this.logger = logger;
            // One pool per service instance, so all ExecuteAsync calls on it share its hosts.
            this.pool = new PowerShellHostPool(this.logger);
        }

        public async Task<PowerShellResult> ExecuteAsync(string command, TimeSpan timeout)
        {
            this.logger.LogDebug($"Execute PS command: {command}");
            // The host always returns to the pool, even when the command throws or times out.
            var host = await this.pool.Acquire();
            try
            {
                return await host.ExecuteAsync(command, timeout);
            }
            finally
            {
                this.pool.Release(host);
            }
        }
    }
}
