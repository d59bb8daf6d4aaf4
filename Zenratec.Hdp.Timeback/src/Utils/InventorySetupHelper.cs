using System.Text.Json;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// Finds the inventory of this PC on the stored HDP, or creates one that reaches this agent on
/// port 11172 with a new pair of its tokens.
/// </summary>
internal class InventorySetupHelper
{
    private readonly ILogger logger = Application.GetLogger<InventorySetupHelper>();

    /// <returns>The inventory id.</returns>
    public string GetInventory()
    {
        var inventory = HdpUtils.GetInventory();
        if (inventory != null)
        {
            string id = (string)inventory.uuid;
            logger.LogInformation($"An inventory already exists: '{id}'.");
            return id;
        }

        var authService = Application.GetService<IAuthenticationService>();
        var response = Application.GetService<IHdpProxyService>().InvokeApi(new HdpApiRequest
        {
            Method = "POST",
            Endpoint = "/inventories",
            Payload = JsonSerializer.Serialize(new
            {
                name = "timeback",
                address = GetInventoryIp(),
                port = 11172,
                access_token = authService.GenerateAccessToken(),
                refresh_token = authService.GenerateRefreshToken(),
                tls = true,
            }),
        });
        if (!response.IsSuccess)
        {
            throw new Exception($"Failed to create an inventory.\n{response}");
        }

        var inventoryId = (string)JObject.Parse(response.Content!)["id"]!;
        logger.LogInformation($"Created an inventory: '{inventoryId}'.");
        return inventoryId;
    }

    /// <summary>
    /// The local address on the route to the stored HDP.
    /// </summary>
    private static string GetInventoryIp()
    {
        using var db = new AppDbContext();
        return Application.GetService<ISystemService>().GetIpAddress(new GetIpAddressRequest
        {
            Destination = new Uri(db.HdpInfo.Single().Url!).Host,
            NoInventory = true,
        });
    }
}
