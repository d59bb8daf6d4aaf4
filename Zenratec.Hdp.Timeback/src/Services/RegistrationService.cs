using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using HttpClient = Zenratec.Hdp.Timeback.Utils.HttpClient;

namespace Zenratec.Hdp.Timeback.Services;

/// <summary>
/// The registration service.
/// </summary>
public class RegistrationService : IRegistrationService
{
    private readonly ILogger<RegistrationService> logger;

    /// <summary>
    /// Initializes a new <see cref="RegistrationService"/> instance.
    /// </summary>
    /// <param name="logger">The <see cref="ILogger"/> object.</param>
    public RegistrationService(ILogger<RegistrationService> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Registers a HDP connection.
    /// </summary>
    /// <param name="request">The request data.</param>
    public void Register(RegistrationInfo request)
    {
        logger.LogInformation($"Register to HDP '{request.HdpUuid}'.");

        using var ctx = new AppDbContext();
        // Only one registration may exist; a second register fails until Unregister is called.
        if (ctx.Registration.Any())
        {
            throw new RegisterException(RegisterError.AlreadyRegistered);
        }

        ctx.Registration.Add(new()
        {
            HdpUuid = request.HdpUuid,
            InventoryId = request.InventoryId,
        });
        ctx.SaveChanges();
    }

    /// <summary>
    /// Remove the connection to the HDP agent.
    /// </summary>
    public void Unregister()
    {
        using var ctx = new AppDbContext();
        // SingleOrDefault throws if several rows exist, which Register prevents.
        var registration = ctx.Registration.SingleOrDefault() ??
            throw new UnregisterException(UnregisterError.NoRegisteredServer);
        logger.LogInformation($"Unregister from HDP '{registration.HdpUuid}'.");

        ctx.Registration.Remove(registration);
        ctx.SaveChanges();
    }

    /// <summary>
    /// Gets the HDP connection status.
    /// </summary>
    /// <returns>
    /// 0 = Not connected to a server
    /// 1 = Ready to go
    /// 2 = Lost connection
    /// </returns>
    public int GetServerState()
    {
        using var ctx = new AppDbContext();
        if (!ctx.Registration.Any())
        {
            // Not registered
            return 0;
        }

        // Being registered without HDP info is treated as a broken state, not as a lost
        // connection.
        var hdpInfo = ctx.HdpInfo.SingleOrDefault() ??
            throw new InvalidOperationException("HDP info does not exist.");
        var client = new HttpClient()
        {
            VerifySsl = hdpInfo.VerifySsl,
        };
        try
        {
            // Any successful fetch of this endpoint counts as reachable; the body is not read.
            var response = client.Get(hdpInfo.Url + "/vmbackup/api/v1/swagger.json");
            if (response.IsSuccess)
            {
                // Ready to go
                return 1;
            }
            else
            {
                logger.LogError(response.ToString());
                return 2;
            }
        }
        catch (Exception ex)
        {
            // Network errors, such as DNS or TLS failures, are reported as a lost connection
            // instead of an error.
            logger.LogError(ex.ToString());
            return 2;
        }
    }
}
