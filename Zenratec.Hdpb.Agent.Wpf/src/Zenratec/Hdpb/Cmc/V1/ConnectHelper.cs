using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Zenratec.Hdpb.Agent.Wpf;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Dialogs;
using Zenratec.Hdpb.Agent.Wpf.Join;
using Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Join.Connect;
using ButtonStrings = Zenratec.Hdpb.Agent.Wpf.Resources.Strings.Buttons.Strings;

namespace Zenratec.Hdpb.Cmc.V1;

/// <summary>
/// Joins this device to a management server with a join key: reads the join info from the
/// management API (v1), pairs the agent with the backup server, waits for the inventory and
/// creates the workload.
/// </summary>
internal class ConnectHelper(string joinKey)
{
    private const int RegistrationPollSeconds = 5;
    private const int RegistrationPollCount = 60;

    private static readonly ILogger logger = LogManager.GetLogger();

    private string serverUrl = "";
    private JoinInfo? joinInfo;
    private string? inventoryId;

    /// <summary>
    /// Checks that the management server answers at https://host:port. When it doesn't, the
    /// reason is shown in a message box and false is returned.
    /// </summary>
    public async Task<bool> TestServerReachableAsync(string host, int port)
    {
        serverUrl = port == 443 ? $"https://{host}" : $"https://{host}:{port}";

        try
        {
            var response = await CreateClient().InvokeAsync("GET", "/health");
            if (response.IsSuccessful)
            {
                return true;
            }

            logger.Warning($"Server health check failed: {response}");
        }
        catch (Zenratec.Hdpb.Agent.Wpf.Common.HttpRequestException e)
        {
            logger.Warning($"Server '{serverUrl}' is unreachable: {e.Error}.");
        }

        MessageBoxWindow.Show(new MessageBoxStyle
        {
            Icon = MessageBoxIcon.Error,
            Message = Strings.ServerUnreachable,
            Button1 = new MessageBoxButtonStyle(ButtonStrings.OK, true),
        });
        return false;
    }

    /// <summary>
    /// Reads the join info of the join key. The server becomes the app's server URL.
    /// </summary>
    public async Task<JoinInfo> GetJoinInfoAsync()
    {
        HttpResponse response;
        try
        {
            response = await CreateClient().InvokeOrThrowAsync("GET", $"/workloads/join-keys/{joinKey}");
        }
        catch (HdpbApiException e)
        {
            logger.Error($"Failed to get the join info: [{e.StatusCode}] {e.Content}");
            throw new ConnectException(Strings.InvalidJoinKey);
        }

        var data = JObject.Parse(response.Content)["data"]!;
        var policy = data["policy"]!;
        var managementServer = data["managementServer"]!;
        var backupServer = data["backupServer"]!;
        joinInfo = new JoinInfo(
            PolicyId: (string)policy["id"]!,
            PolicyName: (string)policy["name"]!,
            ManagementServerName: (string)managementServer["name"]!,
            ManagementServerHostname: (string)managementServer["hostname"]!,
            BackupServerName: (string)backupServer["name"]!,
            BackupServerHostname: (string)backupServer["hostname"]!,
            BackupServerUrl: (string)backupServer["hdpURL"]!,
            AccessToken: (string)backupServer["accessToken"]!,
            RefreshToken: (string)backupServer["refreshToken"]!,
            Schedule: policy["schedule"]!,
            BackupScope: (string)policy["backupScope"]!,
            BackupInstantly: (bool?)policy["backupInstantly"] ?? false);

        App.Config.ServerUrl = serverUrl;
        return joinInfo;
    }

    /// <summary>
    /// Pairs the agent with the backup server of the join info and makes sure that the agent is
    /// registered there with an inventory, as the agent's quick setup does.
    /// </summary>
    public async Task PrepareInventoryAsync(Action<string> progress)
    {
        var info = joinInfo ?? throw new InvalidOperationException("No join info.");
        var agent = new TimebackApiClient();

        progress(Strings.ConnectingToBackupServer);
        await agent.PostAsync("/hdp/info", JsonSerializer.Serialize(new
        {
            url = info.BackupServerUrl,
            access_token = info.AccessToken,
            refresh_token = info.RefreshToken,
            verify_ssl = false,
        }));

        // An inventory registered before, e.g. by an earlier join, is kept.
        inventoryId = await GetRegisteredInventoryIdAsync(agent);
        if (!string.IsNullOrEmpty(inventoryId))
        {
            return;
        }

        progress(Strings.PreparingInventory);

        // The backup server reaches the agent with the agent's own tokens, which the agent gives
        // for the signature of the backup server's access token.
        var signature = info.AccessToken.Split('.')[2];
        var tokens = JObject.Parse((await agent.PostAsync("/auth/tokens/acquire", JsonSerializer.Serialize(new { signature }))).Content);
        var destination = Uri.EscapeDataString(new Uri(info.BackupServerUrl).Host);
        var address = (string?)JObject.Parse((await agent.GetAsync($"/local/ip-address?destination={destination}&noInventory=true")).Content)["ip_address"];

        var response = await new HdpApiClient
        {
            Method = "POST",
            Endpoint = "/inventories",
            Payload = new
            {
                name = "timeback",
                address,
                port = 11172,
                access_token = (string?)tokens["access_token"],
                refresh_token = (string?)tokens["refresh_token"],
                tls = true,
            },
        }.InvokeOrThrowAsync();
        logger.Info($"Created an inventory: {response.Content}");

        // The backup server registers the new inventory with the agent.
        for (var i = 0; i < RegistrationPollCount; i++)
        {
            inventoryId = await GetRegisteredInventoryIdAsync(agent);
            if (!string.IsNullOrEmpty(inventoryId))
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(RegistrationPollSeconds));
        }

        throw new ConnectException(Strings.InventoryNotReady);
    }

    private static async Task<string?> GetRegisteredInventoryIdAsync(TimebackApiClient agent)
    {
        var response = await agent.GetAsync("/registration");
        var id = (string?)JObject.Parse(response.Content)["inventory_id"];
        if (!string.IsNullOrEmpty(id))
        {
            logger.Info($"Got inventory '{id}' from HDP registration.");
        }
        return id;
    }

    /// <summary>
    /// Creates the workload of the inventory, or finds the one that exists, gives it the join
    /// info's policy and returns its id.
    /// </summary>
    public async Task<string> CreateWorkloadAsync()
    {
        var info = joinInfo ?? throw new InvalidOperationException("No join info.");
        var data = JsonSerializer.Serialize(new { key = joinKey, inventoryID = inventoryId });
        var response = await CreateClient().InvokeAsync("POST", "/workloads/pc-workload", data);

        string workloadId;
        if (response.StatusCode == 409
            && Regex.Match((string)JObject.Parse(response.Content)["error"]!["message"]!, @"workload ([^,]+)") is { Success: true } match)
        {
            // The workload exists; its connection key stays as stored.
            workloadId = match.Groups[1].ToString();
            logger.Info($"A workload already exists: '{workloadId}'.");
        }
        else if (!response.IsSuccessful)
        {
            throw new HdpbApiException(response);
        }
        else
        {
            var body = JObject.Parse(response.Content)["data"]!;
            workloadId = (string)body["workloadID"]!;
            logger.Info($"Created a workload: '{workloadId}'.");

            await new TimebackApiClient().PutAsync("/local/hdp-business", JsonSerializer.Serialize(new
            {
                url = serverUrl,
                connection_key = (string)body["connectionKey"]!,
            }));
        }

        await HdpUtils.UpdateWorkloadPolicyAsync(workloadId, info.PolicyId);
        return workloadId;
    }

    private HdpbApiClient CreateClient() => new()
    {
        ServerUrl = serverUrl,
        VerifySsl = false,
        JoinKey = joinKey,
    };
}
