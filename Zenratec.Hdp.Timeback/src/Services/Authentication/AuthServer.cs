/*
 * Runs a named-pipe loop that hands a signed JWT to local callers whose process passes a check.
 * Start never returns. On each pass HandleRequest opens a new outbound pipe and waits for a
 * client. It takes the client's process ID from the OS and passes it to Authenticate, which reads
 * the process and its owner through WMI and either returns or throws. Only after Authenticate
 * returns is a 30-minute token with the Local role, signed with JwtSecurityKey.Key, written to the
 * pipe. Any exception is logged and the loop waits for the next connection.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Management;
using System.Collections.Generic;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Zenratec.Hdp.Timeback.Globals;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils.PInvoke;

namespace Zenratec.Hdp.Timeback.Services.Authentication;

class AuthServer
{
    private ILogger logger;
    private IConfiguration configuration;

    public AuthServer(ILogger logger, IConfiguration configuration)
    {
        this.logger = logger;
        this.configuration = configuration;
    }

    public void Start()
    {
        logger.LogInformation("Authentication server started.");
        // Never exits, so the calling thread stays occupied for good.
        while (true)
        {
            try
            {
                HandleRequest();
            }
            catch (Exception ex)
            {
                logger.LogError(ex.ToString());
            }
        }
    }

    private void HandleRequest()
    {
        // Disposed at the end of each request, so one pipe instance serves one client and a new
        // one is created on the next pass.
        using var pipeServer = new NamedPipeServerStream("Zenratec.Hdp.TimeBackAgent", PipeDirection.Out);
        pipeServer.WaitForConnection();

        // The caller is identified by the PID the OS reports for the pipe, not by anything the
        // client sends.
        if (!Kernel32.GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out uint clientProcessId))
        {
            int error = Marshal.GetLastWin32Error();
            throw new Exception($"Failed to get client process ID. (ERR={error})");
        }

        // Must run before the write: if it throws, nothing is written and the pipe closes without
        // a token.
        Authenticate(clientProcessId);
        using var sw = new StreamWriter(pipeServer);
        sw.Write(GenerateJwt());
    }

    private void Authenticate(uint clientProcessId)
    {
        var process = GetProcess(clientProcessId);
        var processName = (string)process["Name"];
        var processOwner = GetProcessOwner(process);
        logger.LogInformation($"Received authentication request from the process: " +
                              $"PID={clientProcessId}; Name='{processName}'; Owner='{processOwner}'");

        // In BMR, a caller owned by SYSTEM passes without the group check.
        if (Application.IsBmr && processOwner.Equals("NT AUTHORITY\\SYSTEM"))
        {
            return;
        }

        using var hProcess = new ProcessHandle(clientProcessId);
        using var hToken = new ProcessToken(hProcess);
        // Reads the groups from the client process's access token.
        var groups = Win32Api.GetTokenGroups(hToken.Token);

        // BUILTIN\\Administrators
        foreach (var group in groups)
        {
            // Matching on the SID string means the check does not depend on the localized group
            // name.
            if (group.Sid.Equals("S-1-5-32-544"))
            {
                return;
            }
        }

        throw new UnauthorizedAccessException($"'{processOwner}' is not an administrator.");
    }

    private ManagementObject GetProcess(uint processId)
    {
        using var searcher = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_Process WHERE ProcessId = {processId}");

        // Returns the first match, and a process ID matches at most one running process.
        foreach (var item in searcher.Get())
        {
            return (ManagementObject)item;
        }

        throw new Exception($"Could not find a process by ID={processId}.");
    }

    private string GetProcessOwner(ManagementObject process)
    {
        string[] args = { "", "" };
        // GetOwner fills args with the user name and then the domain, and returns 0 on success.
        if ((uint)process.InvokeMethod("GetOwner", args) != 0)
        {
            throw new Exception("Failed to get the process owner.");
        }

        string username = args[0];
        string domain = args[1];
        // For example, domain "NT AUTHORITY" and user "SYSTEM" give "NT AUTHORITY\SYSTEM", the
        // form compared in Authenticate.
        return domain + "\\" + username;
    }

    private string GenerateJwt()
    {
        // The configuration indexer returns null for a missing key.
        var issuer = configuration["JWT:Issuer"];
        var audience = configuration["JWT:Audience"];
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.Role, JwtRole.Local)
        };

        var token = new JwtSecurityToken(
            issuer, audience, claims,
            signingCredentials: new SigningCredentials(JwtSecurityKey.Key, SecurityAlgorithms.HmacSha256),
            expires: DateTime.Now.AddMinutes(30)
        );
        // Serializes the token to its compact string form, which is what the pipe client receives.
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
