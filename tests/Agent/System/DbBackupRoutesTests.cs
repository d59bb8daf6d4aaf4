/*
 * Drives the agent's db-backup routes over HTTP and checks both sides of each call: the status and
 * JSON the route returns, and the command line and password the agent gave the tool. Each test
 * calls Tool before its request to write a shell script at the tool's fixed path. The script
 * records its arguments and the HDP_DB_BACKUP_PASSWORD variable in a temp file, prints the given
 * output and exits with the given code. Dispose removes the script, the record file and the tool
 * folder after each test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Timeback.Tests.Agent.Host;

namespace Timeback.Tests.Agent.SystemRoutes;

/// <summary>
/// The db-backup routes through the agent's host, with a stand-in for the database-backup tool
/// put where the agent runs it from (%SystemDrive%\Program Files\ZENRATEC\HDP\DbBackup): a script
/// that records its arguments and answers with the exit code and output it is given.
/// </summary>
[Collection(AgentHostCollection.Name)]
public class DbBackupRoutesTests(AgentHostFixture host) : IDisposable
{
    /// <summary>
    /// Falls back to C: when SystemDrive is not set.
    /// </summary>
    private readonly string tool = Path.Join(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:",
        @"Program Files\ZENRATEC\HDP\DbBackup\hdp-db-backup.exe");
    private readonly string record = Path.GetTempFileName();

    private void Tool(int exitCode, string output)
    {
        // The tool's folder may not exist yet. CreateDirectory does nothing when it already does.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(tool))!);
        // The output is wrapped in single quotes inside the script, so it must not contain a
        // single quote itself.
        File.WriteAllText(tool, $"#!/bin/sh\necho \"$* pw=$HDP_DB_BACKUP_PASSWORD\" > '{record}'\necho '{output}'\nexit {exitCode}\n");
        // 0b111_101_101 is rwxr-xr-x, which lets the script be executed.
        File.SetUnixFileMode(tool, (UnixFileMode)0b111_101_101);
    }

    public void Dispose()
    {
        File.Delete(tool);
        File.Delete(record);
        // Directory.Delete without recursion needs an empty folder, so both files are deleted
        // first.
        Directory.Delete(Path.GetDirectoryName(Path.GetFullPath(tool))!);
    }

    [Fact]
    public async Task RetrieveDbInfo_ReadsTheToolsListForTheDbType()
    {
        Tool(0, """{"Instances":[{"InstanceName":"MSSQLSERVER","Version":"16.0","DbList":[{"Name":"sales","RecoveryModel":"FULL"}]}]}""");

        // db_type 1 and auth_type 2 become --db-type sqlserver and --auth-type user. The password
        // goes through the environment rather than the arguments, which is why it appears as
        // pw=secret at the end of the record.
        var response = await host.CreateAuthorizedClient().PostAsJsonAsync("db-backup/retrieve-db-info",
            new { db_type = 1, auth_type = 2, username = "sa", password = "secret" });
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The tool's PascalCase keys come back renamed to snake_case.
        Assert.Equal("MSSQLSERVER", (string)body["instances"]![0]!["instance_name"]!);
        Assert.Equal("FULL", (string)body["instances"]![0]!["db_list"]![0]!["recovery_model"]!);
        var args = File.ReadAllText(record);
        Assert.StartsWith("db-info --db-type sqlserver --auth-type user --user sa --quiet", args);
        Assert.EndsWith("pw=secret\n", args);
    }

    [Theory]
    [InlineData(10, HttpStatusCode.UnprocessableEntity)]
    [InlineData(20, HttpStatusCode.ServiceUnavailable)]
    [InlineData(21, HttpStatusCode.NotFound)]
    [InlineData(3, HttpStatusCode.NotImplemented)]
    public async Task TruncateLog_ExitCodeGivesStatus(int exitCode, HttpStatusCode status)
    {
        Tool(exitCode, "failed");

        // db_type 2 and auth_type 1 become oracle and os, and db_names is joined with commas.
        var response = await host.CreateAuthorizedClient().PostAsJsonAsync("db-backup/truncate-log",
            new { db_type = 2, auth_type = 1, db_names = new[] { "a", "b" } });
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        Assert.Equal(status, response.StatusCode);
        Assert.Equal(exitCode, (int)body["error"]!["code"]!);
        Assert.StartsWith("truncate-log --db-type oracle --auth-type os --db-names a,b", File.ReadAllText(record));
    }

    [Fact]
    public async Task CheckVss_WithoutOkIsCode10()
    {
        // Exit code 0 alone is not enough: output without OK is answered with 501 and code 10.
        Tool(0, "writer error");

        var response = await host.CreateAuthorizedClient().PostAsync("db-backup/check-vss", null);
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        Assert.Equal(HttpStatusCode.NotImplemented, response.StatusCode);
        Assert.Equal(10, (int)body["error"]!["code"]!);
    }
}
