/*
 * Sets up this machine's backup against an HDP server whose URL and options come from the setup
 * registry key: it logs in with stored credentials, reuses or creates an inventory that points
 * back at this machine, reuses or creates a backup job for it, and may start that job. Setup must
 * create before it starts, because StartBackupJob reads the template and jobId fields, which are
 * filled only while a new job is created. When a job already exists, neither field is set, so
 * nothing is started.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Zenratec.Hdp.Timeback.Database;
using Zenratec.Hdp.Timeback.ExtensionMethods;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using System;
using System.Linq;
using System.Text.Json;

namespace Zenratec.Hdp.Timeback.Utils;

internal class NetBakQuickSetupHelper : QuickSetupHelper
{
    /// <summary>
    /// Parsed template of the current user, set only by GetTemplateId; while it is null,
    /// StartBackupJob does nothing.
    /// </summary>
    private dynamic? template;
    /// <summary>
    /// Id of the job created in this run, used to build the start endpoint; it stays null when an
    /// existing job is reused.
    /// </summary>
    private string? jobId;

    public NetBakQuickSetupHelper(RegistryKey setupKey) : base(setupKey)
    {
    }

    protected override string CredentialTargetName => "ZENRATEC_NetBak_PC_Agent_Setup";

    public override void Setup()
    {
        CreateInventoryAndBackupJob();
        StartBackupJob();
    }

    private void CreateInventoryAndBackupJob()
    {
        HdpJwt jwt = LoginHdp();
        string inventoryId = CreateInventory(jwt.Payload.UserUuid);
        // A null result leads to a new job built from the user's current template; otherwise the
        // existing job is only logged.
        dynamic job = HdpUtils.GetBackupJob(inventoryId);
        if (job == null)
        {
            string tmplId = GetTemplateId();
            jobId = CreateBackupJob(inventoryId, tmplId);
            logger.LogInformation($"Created a backup job: '{jobId}'.");
        }
        else
        {
            string existingJobId = (string)job.uuid;
            logger.LogInformation($"A backup job already exists: '{existingJobId}'.");
        }
        // Status is written only after a job has been found or created, so any exception thrown
        // earlier leaves it unwritten.
        setupKey.SetValue("Status", 1, RegistryValueKind.DWord);
    }

    private void StartBackupJob()
    {
        // The job starts only when the template's settings.backup_instantly is true; for example,
        // an existing job or a template with false returns here.
        if (template == null || !(bool)template.settings.backup_instantly)
        {
            return;
        }
        IHdpProxyService hdpProxyService = Application.GetService<IHdpProxyService>();
        HdpApiRequest request = new()
        {
            Method = "POST",
            Endpoint = $"/jobs/{jobId}/start"
        };
        HdpApiResponse response = hdpProxyService.InvokeApi(request);
        if (!response.IsSuccess)
        {
            throw new Exception($"Failed to start backup job.\n{response}");
        }
    }

    private HdpJwt LoginHdp()
    {
        string? url = setupKey.GetValue("NAS_URL") as string;
        // Verification stays on unless the value is a DWORD equal to 1; a missing or non-integer
        // value gives null, which is not 1, so it keeps verification on.
        bool verifySSL = (setupKey.GetValue("BypassSSLCertificateVerification") as int?) != 1;
        (string username, string password) = GetCredentials();
        if (string.IsNullOrEmpty(url))
        {
            throw new ArgumentException("NAS URL is empty.");
        }
        IHdpProxyService hdpProxyService = Application.GetService<IHdpProxyService>();
        HdpLoginRequest request = new()
        {
            Username = username,
            Password = password,
            Url = url,
            VerifySsl = verifySSL
        };
        return hdpProxyService.Login(request);
    }

    private string CreateInventory(string userId)
    {
        string id;
        dynamic inventory = HdpUtils.GetInventory(null);
        if (inventory != null)
        {
            id = (string)inventory.uuid;
            logger.LogInformation($"An inventory already exists: '{id}'.");
            string creatorId = (string)inventory.creator_id;
            // An existing inventory is reused only when the logged-in user created it; otherwise a
            // warning is logged and a second inventory is created.
            if (creatorId.Equals(userId))
            {
                return id;
            }
            logger.LogWarning($"Inventory creator mismatched: '{creatorId}', '{userId}'");
        }
        IHdpProxyService hdpProxyService = Application.GetService<IHdpProxyService>();
        IAuthenticationService authentication = Application.GetService<IAuthenticationService>();
        HdpApiRequest request = new()
        {
            Method = "POST",
            Endpoint = "/inventories",
            Payload = JsonSerializer.Serialize(new
            {
                name = "timeback",
                address = GetInventoryIp(),
                port = 11172,
                access_token = authentication.GenerateAccessToken(),
                refresh_token = authentication.GenerateRefreshToken(),
                tls = true,
            }),
        };
        HdpApiResponse response = hdpProxyService.InvokeApi(request);
        if (!response.IsSuccess)
        {
            throw new Exception($"Failed to create an inventroy.\n{response}");
        }
        // The new inventory's id is read from the "id" field of the response JSON.
        id = (string)JObject.Parse(response.Content)["id"];
        logger.LogInformation($"Created an inventory: '{id}'.");
        return id;
    }

    private string GetInventoryIp()
    {
        using AppDbContext context = new();
        // Single throws unless the HdpInfo table holds exactly one row; only the host part of its
        // URL is used as the lookup destination.
        string destination = new Uri(context.HdpInfo.Single().Url).Host;
        ISystemService systemService = Application.GetService<ISystemService>();
        GetIpAddressRequest request = new()
        {
            Destination = destination,
            NoInventory = true,
        };
        return systemService.GetIpAddress(request);
    }

    private string GetTemplateId()
    {
        IHdpProxyService hdpProxyService = Application.GetService<IHdpProxyService>();
        HdpApiRequest request = new()
        {
            Method = "GET",
            Endpoint = "/templates/current-user"
        };
        HdpApiResponse response = hdpProxyService.InvokeApi(request);
        if (!response.IsSuccess)
        {
            throw new Exception($"Failed to get a template.\n{response}");
        }
        // Stored in a field so StartBackupJob can read its settings after the job is created.
        template = JObject.Parse(response.Content);
        logger.LogInformation($"Template: {template}");
        // A template without a uuid fails setup here, before any job is created.
        return (string?)template.uuid ?? throw new Exception("Could not find a template.");
    }

    private string CreateBackupJob(string inventoryId, string templateId)
    {
        IHdpProxyService hdpProxyService = Application.GetService<IHdpProxyService>();
        HdpApiRequest request = new()
        {
            Method = "POST",
            Endpoint = "/jobs",
            Payload = JsonSerializer.Serialize(new
            {
                inventory_id = inventoryId,
                template_id = templateId,
            }),
        };
        HdpApiResponse response = hdpProxyService.InvokeApi(request);
        if (!response.IsSuccess)
        {
            throw new Exception($"Failed to create a backup job.\n{response}");
        }
        // The created job's id comes from the response's "id" field and becomes jobId.
        return (string?)JObject.Parse(response.Content)["id"];
    }
}
