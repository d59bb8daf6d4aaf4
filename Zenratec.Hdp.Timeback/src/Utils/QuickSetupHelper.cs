/*
 * Runs a one-time, registry-driven agent setup under HKLM. CreateInstance picks a helper subclass
 * by checking which product's Setup key has quick setup enabled and not yet completed. The
 * business variant reads the server URL and the SSL setting from that key, and gets a join key
 * from a stored Windows credential. It exchanges that key for backup-server tokens, saves them in
 * the local database, registers a workload and then sets Status to 1. Dispose closes the key and
 * deletes the stored credential, so it belongs after Setup.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Utils;

internal abstract class QuickSetupHelper : IDisposable
{
    protected ILogger logger;
    protected RegistryKey setupKey;

    protected QuickSetupHelper(RegistryKey setupKey)
    {
        this.logger = Application.GetLogger<QuickSetupHelper>();
        this.setupKey = setupKey;
    }

    protected abstract string CredentialTargetName { get; }

    /// <summary>
    /// The business key is checked first, so it wins when both keys qualify. Returns null when
    /// neither qualifies, so callers must check for null.
    /// </summary>
    public static QuickSetupHelper CreateInstance()
    {
        var businessKey = OpenSetupKey("HDP for Business Agent");
        if (businessKey != null)
            return new BusinessQuickSetupHelper(businessKey);

        var clientKey = OpenSetupKey("NetBak PC Agent");
        if (clientKey != null)
            return new NetBakQuickSetupHelper(clientKey);

        return null;
    }
    
    /// <summary>
    /// Keeps the writable key open only when EnableQuickSetup is 1 and Status is not 1, and the
    /// caller then owns it. For example, EnableQuickSetup=1 with no Status value reads as status 0
    /// and returns the key. Values of other types, such as the string "1", fail the int? cast and
    /// count as 0.
    /// </summary>
    private static RegistryKey OpenSetupKey(string product)
    {
        var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\ZENRATEC\{product}\Setup", writable: true);

        int enableQuickSetup = key?.GetValue("EnableQuickSetup") as int? ?? 0;
        if (enableQuickSetup != 1)
        {
            key?.Dispose();
            return null;
        }

        // key cannot be null here, because a missing key reads as 0 above and has already
        // returned.
        int status = key.GetValue("Status") as int? ?? 0;
        if (status == 1) // completed
        {
            key.Dispose();
            return null;
        }

        return key;
    }

    public abstract void Setup();

    /// <summary>
    /// The credential is deleted whether or not Setup ran or succeeded, so a later run cannot read
    /// it unless it is stored again.
    /// </summary>
    public void Dispose()
    {
        setupKey?.Dispose();

        this.DeleteCredentials();
    }

    /// <summary>
    /// Polls every 10 seconds for up to one hour, about 360 attempts. Read failures are only logged
    /// as warnings, and only the timeout throws. The stored password is returned as the join key.
    /// </summary>
    protected (string username, string joinKey) GetCredentials()
    {
        var end = DateTime.Now.AddHours(1);
        while (DateTime.Now < end)
        {
            try
            {
                var cred = Win32Api.ReadCredential(CredentialTargetName);
                return (cred.UserName, cred.Password);
            }
            catch (Win32ApiException ex)
            {
                logger.LogWarning(ex.Message);
            }
            Thread.Sleep(10 * 1000);
        }
        throw new Exception("Failed to get NAS credentials.");
    }

    private void DeleteCredentials()
    {
        try
        {
            Win32Api.DeleteCredential(CredentialTargetName);
            logger.LogInformation("Deleted NAS credentials.");
        }
        catch (Win32ApiException ex)
        {
            // A missing credential is expected, because it may never have been stored or may
            // already be deleted, so it is ignored silently.
            if (ex.Error != Win32Api.ERROR_NOT_FOUND)
            {
                logger.LogWarning(ex.Message);
            }
        }
    }
}

internal class BusinessQuickSetupHelper : QuickSetupHelper
{
    private string managementServerUrl;
    private bool verifySsl;
    private string joinKey;

    private string backupServerUrl;
    private string accessToken;
    private string refreshToken;
    
    public BusinessQuickSetupHelper(RegistryKey setupKey) : base(setupKey) {}

    protected override string CredentialTargetName => "ZENRATEC_HDP_Business_Agent_Setup";

    /// <summary>
    /// The order is required. ReadSetupConfig fills the fields GetJoinInfo needs, and UpdateHdpInfo
    /// stores the tokens GetJoinInfo fetched. Status becomes 1 only after every step succeeds, so
    /// any exception leaves setup pending for the next run.
    /// </summary>
    public override void Setup()
    {
        this.ReadSetupConfig();
        this.GetJoinInfo();
        this.UpdateHdpInfo();

        var inventoryId = new InventorySetupHelper().GetInventory();
        this.CreateWorkload(inventoryId);

        setupKey.SetValue("Status", 1, RegistryValueKind.DWord);
    }

    private void ReadSetupConfig()
    {
        this.managementServerUrl = setupKey.GetValue("NAS_URL") as string ??
            throw new Exception("NAS URL is not configured.");

        // Only the value 1 turns certificate verification off; a missing value or any other value
        // keeps it on.
        int bypassCertVerification = setupKey.GetValue("BypassSSLCertificateVerification") as int? ?? 0;
        this.verifySsl = bypassCertVerification != 1;

        (_, this.joinKey) = this.GetCredentials();
    }

    private void GetJoinInfo()
    {
        var url = $"{managementServerUrl}/hdppro/api/v1/workloads/join-keys/{joinKey}";
        var client = new HttpClient { VerifySsl = this.verifySsl, LogUrl = false };
        var res = client.Get(url);
        if (!res.IsSuccess)
            throw new Exception($"Invalid join key.\n{res}");

        var json = JObject.Parse(res.Content);
        var data = json["data"];
        this.backupServerUrl = (string)data["hdpURL"];
        this.accessToken = (string)data["backupServer"]["accessToken"];
        this.refreshToken = (string)data["backupServer"]["refreshToken"];
    }

    private void UpdateHdpInfo()
    {
        using var dbContext = new AppDbContext();
        // Clears every existing row first, so after SaveChanges the table holds only this single
        // entry.
        dbContext.HdpInfo.RemoveRange(dbContext.HdpInfo);
        dbContext.HdpInfo.Add(new HdpInfo {
            Url = this.backupServerUrl,
            AccessToken = this.accessToken,
            RefreshToken = this.refreshToken,
            VerifySsl = this.verifySsl
        });
        dbContext.SaveChanges();
        logger.LogDebug("Updated HDP info.");
    }

    private void CreateWorkload(string inventoryId)
    {
        var url = $"{managementServerUrl}/hdppro/api/v1/workloads/pc-workload";
        var client = new HttpClient { VerifySsl = this.verifySsl, LogUrl = false };
        string body = System.Text.Json.JsonSerializer.Serialize(new { joinKey, inventoryId });
        var res = client.Post(url, body);
        
        // A 409 whose error message contains "workload <id>" counts as success. The id is the text
        // up to the next comma, so "workload abc, ..." yields "abc". The business info is then
        // left unchanged. A 409 without that pattern falls through and throws below.
        if (res.StatusCode == (int)HttpStatusCode.Conflict)
        {
            var json = JObject.Parse(res.Content);
            var match = System.Text.RegularExpressions.Regex.Match((string)json["error"]["message"], @"workload ([^,]+)");
            if (match.Success)
            {
                var workloadId = match.Groups[1].ToString();
                logger.LogInformation($"A workload already exists: '{workloadId}'.");
                return;
            }
        }

        if (!res.IsSuccess)
            throw new Exception($"Failed to create workload.\n{res}");

        var json2 = JObject.Parse(res.Content);
        var connectionKey = (string)json2["data"]["connectionKey"];
        var workloadName = (string)json2["data"]["workloadID"];
        logger.LogInformation($"Created a workload: '{workloadName}'.");

        this.UpdateHdpBusinessInfo(connectionKey);
    }

    private void UpdateHdpBusinessInfo(string connectionKey)
    {
        using var dbContext = new AppDbContext();
        // Like UpdateHdpInfo, this replaces all existing rows so that only the newest connection
        // key remains.
        dbContext.HdpBusinesses.RemoveRange(dbContext.HdpBusinesses);
        dbContext.HdpBusinesses.Add(new HdpBusiness {
            Url = this.managementServerUrl,
            ConnectionKey = connectionKey
        });
        dbContext.SaveChanges();
    }
}
