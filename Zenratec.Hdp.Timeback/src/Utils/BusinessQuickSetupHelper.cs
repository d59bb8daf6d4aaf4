/*
 * Enrolls this machine with a management server using settings from a registry key and stored
 * credentials. The join key is exchanged for a backup server URL and tokens, which are saved to
 * the local database. A workload is then registered for the inventory ID, and the returned
 * connection key is saved. Setup runs these steps in order because each step reads fields filled
 * by the one before it.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Zenratec.Hdp.Timeback.Database;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zenratec.Hdp.Timeback.Utils;

internal class BusinessQuickSetupHelper(RegistryKey setupKey) : QuickSetupHelper(setupKey)
{
    protected override string CredentialTargetName => "ZENRATEC_HDP_Business_Agent_Setup";

    private string? managementServerUrl;
    private bool verifySsl;
    private string? joinKey;

    private string? backupServerUrl;
    private string? accessToken;
    private string? refreshToken;

    public override void Setup()
    {
        ReadSetupConfig();
        GetJoinInfo();
        UpdateHdpInfo();

        var inventorySetupHelper = new InventorySetupHelper();
        var inventoryId = inventorySetupHelper.GetInventory();
        CreateWorkload(inventoryId);

        // Reached only if no earlier step threw, so Status 1 marks a completed setup.
        setupKey.SetValue("Status", 1, RegistryValueKind.DWord);
    }

    private void ReadSetupConfig()
    {
        managementServerUrl = setupKey.GetValue("NAS_URL") as string ?? throw new Exception("NAS URL is not configured.");
        // Verification stays on unless the value is exactly 1; a missing or non-integer value
        // leaves verifySsl true.
        verifySsl = (setupKey.GetValue("BypassSSLCertificateVerification") as int?) != 1;
        (_, joinKey) = GetCredentials();
    }

    private void GetJoinInfo()
    {
        var url = $"{managementServerUrl}/hdppro/api/v1/workloads/join-keys/{joinKey}";

        // The URL embeds the join key, so URL logging is turned off.
        var httpClient = new HttpClient { VerifySsl = verifySsl, LogUrl = false };
        var httpResponse = httpClient.Get(url);
        if (!httpResponse.IsSuccess)
        {
            throw new Exception($"Invalid join key.\n{httpResponse}");
        }

        var joinInfo = JObject.Parse(httpResponse.Content)["data"];
        backupServerUrl = (string)joinInfo!["backupServer"]!["hdpURL"]!;
        accessToken = (string)joinInfo!["backupServer"]!["accessToken"]!;
        refreshToken = (string)joinInfo!["backupServer"]!["refreshToken"]!;
    }

    private void UpdateHdpInfo()
    {
        using var db = new AppDbContext();

        // Clearing all rows before adding keeps a single HdpInfo row, and both changes are applied
        // by the one SaveChanges call.
        db.HdpInfo.RemoveRange(db.HdpInfo);

        db.HdpInfo.Add(new HdpInfo
        {
            Url = backupServerUrl,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            VerifySsl = verifySsl
        });

        db.SaveChanges();
        logger.LogDebug("Updated HDP info.");
    }

    private void CreateWorkload(string inventoryId)
    {
        var url = $"{managementServerUrl}/hdppro/api/v1/workloads/pc-workload";
        var httpClient = new HttpClient { VerifySsl = verifySsl, LogUrl = false };
        var requestBody = JsonSerializer.Serialize(new { key = joinKey, inventoryID = inventoryId });
        var httpResponse = httpClient.Post(url, requestBody);
        // On a 409 whose message names a workload, such as "workload abc, ...", which captures
        // "abc", the method returns without touching HdpBusinesses. A 409 without that text falls
        // through to the success check.
        if (httpResponse.StatusCode == 409)
        {
            var errorBody = JObject.Parse(httpResponse.Content);
            var match = Regex.Match((string)errorBody["error"]!["message"]!, @"workload ([^,]+)");
            if (match.Success)
            {
                var workload = match.Groups[1].ToString();
                logger.LogInformation($"A workload already exists: '{workload}'.");
                return;
            }
        }

        if (!httpResponse.IsSuccess)
        {
            throw new Exception($"Failed to create workload.\n{httpResponse}");
        }

        var responeBody = JObject.Parse(httpResponse.Content);
        var connectionKey = (string)responeBody["data"]!["connectionKey"]!;
        var workloadId = (string)responeBody["data"]!["workloadID"]!;
        logger.LogInformation($"Created a workload: '{workloadId}'.");

        UpdateHdpBusinessInfo(connectionKey);
    }

    private void UpdateHdpBusinessInfo(string connectionKey)
    {
        using var db = new AppDbContext();

        // Same replace-all pattern as UpdateHdpInfo, so only the latest connection key is stored.
        db.HdpBusinesses.RemoveRange(db.HdpBusinesses);

        db.HdpBusinesses.Add(new HdpBusiness
        {
            Url = managementServerUrl,
            ConnectionKey = connectionKey
        });

        db.SaveChanges();
    }
}
