using System.Reflection;
using Timeback.Tests.Agent.Host;
using Zenratec.Hdp.Timeback.Services;

namespace Timeback.Tests.Agent.SystemRoutes;

/// <summary>
/// The third-party part of <c>GET bmr/drivers</c>: the output of <c>pnputil /enum-drivers</c>,
/// here printed by a stand-in "cmd" put first on PATH, read into "[provider] name" entries. In the
/// agent host's collection: only the agent runs "cmd", and its logger comes from the host.
/// </summary>
[Collection(AgentHostCollection.Name)]
public class DriverListTests
{
    private const string PnpUtilOutput = """
        Microsoft PnP Utility

        Published Name:     oem1.inf
        Original Name:      netwtw08.inf
        Provider Name:      Intel
        Class Name:         Network adapters
        Class GUID:         {4d36e972-e325-11ce-bfc1-08002be10318}
        Driver Version:     10/19/2022 22.190.0.4

        Published Name:     oem2.inf
        Original Name:      rt640x64.inf
        Provider Name:      Realtek
        Class Name:         Network adapters

        Published Name:     oem3.inf
        Original Name:      netwtw08.inf
        Provider Name:      Intel
        Class Name:         Network adapters
        """;

    [Fact]
    public void ThirdPartyDrivers_OneEntryPerProviderAndName()
    {
        var dir = Directory.CreateTempSubdirectory("pnputil-").FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            File.WriteAllText(Path.Combine(dir, "pnputil.txt"), PnpUtilOutput);
            File.WriteAllText(Path.Combine(dir, "cmd"), $"#!/bin/sh\ncat '{dir}/pnputil.txt'\n");
            File.SetUnixFileMode(Path.Combine(dir, "cmd"), (UnixFileMode)0b111_101_101);
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);

            var helper = new GetDriverHelper();
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(GetDriverHelper).GetMethod("GetThirdPartyDrivers", flags)!.Invoke(helper, null);
            var names = (HashSet<string>)typeof(GetDriverHelper).GetField("result", flags)!.GetValue(helper)!;

            Assert.Equal(new[] { "[Intel] netwtw08.inf", "[Realtek] rt640x64.inf" }, names.Order());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }
}
