using System.Text.Json;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;

namespace Zenratec.Hdp.Timeback.Utils;

/// <summary>
/// The HDP reads and writes of the background work. The inventory of this PC is the one HDP put
/// in the registration; inventories and jobs come back as dynamic JSON objects.
/// </summary>
internal class HdpUtils
{
    private static readonly ILogger logger = Application.GetLogger<HdpUtils>();

    public static bool HasHdpInfo()
    {
        using var db = new AppDbContext();
        return db.HdpInfo.Any();
    }

    /// <summary>
    /// Whether the stored HDP answers its API description.
    /// </summary>
    public static bool TestConnection()
    {
        try
        {
            return new HdpApiClient { Endpoint = "/swagger.json" }.Get().IsSuccess;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The inventory of the given id, by default the registered one; null when nothing is
    /// registered or HDP no longer has it.
    /// </summary>
    public static dynamic? GetInventory(string? inventoryId = null)
    {
        if (inventoryId == null)
        {
            using var db = new AppDbContext();
            inventoryId = db.Registration.SingleOrDefault()?.InventoryId;
            if (inventoryId == null)
            {
                return null;
            }
        }

        var response = Invoke("GET", $"/inventories/{inventoryId}");
        if (response.StatusCode == 404)
        {
            return null;
        }
        EnsureSuccess(response, "get the inventory");
        return JObject.Parse(response.Content!);
    }

    /// <summary>
    /// Asks HDP to read the inventory's machine again.
    /// </summary>
    public static void RefreshInventory(string inventoryId)
    {
        EnsureSuccess(Invoke("POST", $"/inventories/{inventoryId}/refresh"), "refresh the inventory");
    }

    /// <summary>
    /// The TimeBack backup job of the inventory, or null.
    /// </summary>
    public static dynamic? GetBackupJob(string inventoryId)
    {
        var response = Invoke("GET", "/jobs", "hv_type=timeback&job_type=backup");
        EnsureSuccess(response, "get the backup jobs");
        foreach (dynamic job in JObject.Parse(response.Content!)["data"]!)
        {
            if ((string)job.inventory_id == inventoryId)
            {
                return job;
            }
        }
        return null;
    }

    /// <summary>
    /// Gives HDP a new pair of this agent's tokens for the inventory, signed with the current key.
    /// </summary>
    public static void UpdateInventoryTokens(string inventoryId)
    {
        var authService = Application.GetService<IAuthenticationService>();
        var payload = JsonSerializer.Serialize(new
        {
            access_token = authService.GenerateAccessToken(),
            refresh_token = authService.GenerateRefreshToken(),
        });
        EnsureSuccess(Invoke("PUT", $"/inventories/{inventoryId}", payload: payload), "update the inventory tokens");
    }

    private static HdpApiResponse Invoke(string method, string endpoint, string? parameters = null, string? payload = null)
    {
        return Application.GetService<IHdpProxyService>().InvokeApi(new HdpApiRequest
        {
            Method = method,
            Endpoint = endpoint,
            Parameters = parameters,
            Payload = payload,
        });
    }

    private static void EnsureSuccess(HdpApiResponse response, string action)
    {
        if (!response.IsSuccess)
        {
            throw new Exception($"Failed to {action}.\n{response}");
        }
    }
}
