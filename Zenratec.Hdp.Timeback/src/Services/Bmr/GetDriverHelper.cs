/*
 * Collects driver names from two sources into one HashSet: the display names of Win32_SystemDriver
 * entries from WMI, and third-party drivers parsed from pnputil output as "[Provider]
 * OriginalName". Because result is a field, calling GetDriverNames again on the same instance adds
 * to the same set and returns the same object.
 */
using System;
using System.Management;
using System.Collections.Generic;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services.Bmr;

class GetDriverHelper
{
    private HashSet<string> result = new HashSet<string>();

    public HashSet<string> GetDriverNames()
    {
        GetSystemDrivers();
        GetThirdPartyDrivers();

        return result;
    }

    private void GetSystemDrivers()
    {
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SystemDriver");
        using var items = searcher.Get();

        foreach (var item in items)
        {
            result.Add((string)item["DisplayName"]);
            // Each WMI object is disposed as soon as its name is read.
            item.Dispose();
        }
    }

    private void GetThirdPartyDrivers()
    {
        // chcp 437 sets the console code page before pnputil runs in the same cmd.
        var executor = new Executor("cmd", "/c chcp 437 & pnputil /enum-drivers");
        var stdout = executor.Execute().Output;   //We're only interested in stdout so far.
        var driver = new ThirdPartyDriver();

        // Splitting on "\n" leaves a trailing "\r" on each line, and Trim removes it from key and
        // value.
        var lines = stdout.Split("\n");
        foreach (var line in lines)
        {
            var parts = line.Split(":");
            // Lines with no colon or with more than one are skipped, so a value containing ':' is
            // lost.
            if (parts.Length != 2)
                continue;

            var key = parts[0].Trim();
            var value = parts[1].Trim();

            switch (key)
            {
                case "Original Name":
                    driver.OriginalName = value;
                    break;
                case "Provider Name":
                    driver.ProviderName = value;
                    break;
                // Class Name closes a record: the name is built from the fields seen so far, then
                // a new driver starts. For example, "Original Name: a.inf" and "Provider Name: P"
                // give "[P] a.inf", and a field not yet seen adds nothing to the text.
                case "Class Name":
                    result.Add(driver.GetDisplayName());
                    driver = new ThirdPartyDriver();
                    break;
            }
        }
    }

    private class ThirdPartyDriver
    {
        public string OriginalName { get; set; }
        public string ProviderName { get; set; }

        public string GetDisplayName()
        {
            return "[" + ProviderName + "] " + OriginalName;
        }
    }
}
