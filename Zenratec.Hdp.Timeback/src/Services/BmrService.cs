/*
 * Handles Windows system maintenance requests: it reports version values, runs wpeutil, lists
 * drivers, installs a driver through pnputil and configures a network adapter through WMI.
 * External tools run through Executor. A nonzero exit code, or a WMI return value other than 0 or
 * 1, becomes a BmrException that carries the code. Driver listing uses GetDriverHelper, which
 * merges WMI system driver names and parsed pnputil output into one set. Network setup finds the
 * IP-enabled adapter whose Caption matches, then sets addresses, the gateway and DNS, in that
 * order.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;


namespace Zenratec.Hdp.Timeback.Services
{
    public class BmrService : IBmrService
    {
        private ILogger<BmrService> _logger;

        public BmrService(ILogger<BmrService> logger)
        {
            _logger = logger;
        }

        public VersionInfo GetVersion()
        {
            var version = new VersionInfo();
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ZENRATEC\HDP\BMR"))
            {
                // If the key or the value is missing, the result is "?" and nothing throws; the
                // cast assumes any stored value is a string.
                version.BuildDate = (string)(key?.GetValue("BuildDate") ?? "?");
                version.AppVersion = (string)(key?.GetValue("Version") ?? "?");
                // This value comes from InfoUtil and does not depend on whether the registry key
                // exists.
                version.Version = InfoUtil.GetVersionInfo(false).Version;
            }
            return version;
        }

        #region Wpeutil
        public void ExecuteWpeutil(string command)
        {
            var executor = new Executor("wpeutil", command);
            var result = executor.Execute();
            _logger.LogDebug($"Wpeutil operation : {command} result code :{result.ExitCode} message : {result.Output}");

            // Any nonzero exit code counts as failure, and the tool's output is kept in the
            // exception.
            if (result.ExitCode != 0)
            {
                throw new BmrException(result.ExitCode, result.Output);
            }
        }
        #endregion

        #region Driver Setting
        public DriverInfo[] GetDrivers()
        {
            GetDriverHelper helper = new GetDriverHelper();
            HashSet<string> driverNames = helper.GetDriverNames();

            // Names found by both sources appear only once, because they come from a HashSet; the
            // order of the result is not defined.
            return driverNames.Select(x => new DriverInfo() { DisplayName = x }).ToArray();
        }

        public void InstallDriver(string fileName)
        {
            _logger.LogInformation("Install driver: " + fileName);

            // Checking first turns a missing path into FileNotFoundException instead of a pnputil
            // exit code.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(fileName);
            }

            // The path is quoted so that a path containing spaces reaches pnputil as one argument.
            string arguments = "/add-driver \"" + fileName + "\" /install";
            var executor = new Executor("pnputil", arguments);
            var result = executor.Execute();
            _logger.LogInformation($"Install driver result:\n{result}");

            int exitCode = result.ExitCode;
            if (exitCode != 0)
            {
                throw new BmrException(exitCode, "PnPUtil failed.");
            }
        }
        #endregion

        #region Network Setting
        /// <summary>
        /// ConfigType is compared case-sensitively. "manual" gives static addresses and any other
        /// value gives DHCP, but DNS is reset only for exactly "dhcp". So a value such as "auto"
        /// gets DHCP addresses plus request.DnsServers. The adapter object is disposed when the
        /// method exits.
        /// </summary>
        public void SetNetworkAdapter(SetNetworkRequest request)
        {
            using ManagementObject networkObject = GetNetworkManagementObject(request.Caption);
            //Static
            if (request.ConfigType.Equals("manual"))
            {
                var paramEnableStatic = networkObject.GetMethodParameters("EnableStatic");
                ManagementBaseObject paramSetGateway = networkObject.GetMethodParameters("SetGateways");

                paramEnableStatic["IPAddress"] = request.IpAddresses;
                paramEnableStatic["SubnetMask"] = request.SubnetMasks;
                // Both 0 and 1 are accepted as success here and in every later check.
                int ipResult = Convert.ToInt32(networkObject.InvokeMethod("EnableStatic", paramEnableStatic, null)["returnValue"]);

                if (ipResult != 0 && ipResult != 1)
                {
                    string msg = $"IP Setting Error code : {ipResult}";
                    _logger.LogError(msg);
                    // Before throwing, the adapter is switched back to DHCP so that it is not left
                    // with part of a static setup.
                    networkObject.InvokeMethod("EnableDHCP", null);
                    throw new BmrException(ipResult, msg);
                }

                // Set default gateway
                paramSetGateway["DefaultIPGateway"] = request.DefaultGateways;
                // One metric, "1", is sent whatever the number of gateways.
                paramSetGateway["GatewayCostMetric"] = new string[] { "1" };
                ipResult = Convert.ToInt32(networkObject.InvokeMethod("SetGateways", paramSetGateway, null)["returnValue"]);

                if (ipResult != 0 && ipResult != 1)
                {
                    string msg = $"IP Gateway Error code : {ipResult}";
                    _logger.LogError(msg);
                    // A gateway failure also rolls back to DHCP, even though the static addresses
                    // were already applied.
                    networkObject.InvokeMethod("EnableDHCP", null);
                    throw new BmrException(ipResult, msg);
                }
            }
            else
            // DHCP
            {
                // This overload returns the WMI method's return value directly, so there is no
                // ["returnValue"] lookup.
                int ipResult = Convert.ToInt32(networkObject.InvokeMethod("EnableDHCP", null));
                if (ipResult != 0 && ipResult != 1)
                {
                    string msg = $"IP Settings Error: Unable to update the IP address.";
                    _logger.LogError(msg);
                    throw new BmrException(ipResult, msg);
                }
            }

            // Set DNS server
            if (request.ConfigType.Equals("dhcp"))
            {
                // Called with no server list, so in DHCP mode the request's DnsServers are
                // ignored.
                int dnsResult = Convert.ToInt32(networkObject.InvokeMethod("SetDNSServerSearchOrder", null));
                if (dnsResult != 0 && dnsResult != 1)
                {
                    string msg = $"Failed to update DNS server: DNS Error.";
                    _logger.LogError(msg);
                    throw new BmrException(dnsResult, msg);
                }
            }
            else
            {
                var paramDnsServer = networkObject.GetMethodParameters("SetDNSServerSearchOrder");
                paramDnsServer["DNSServerSearchOrder"] = request.DnsServers;
                int dnsResult = Convert.ToInt32(networkObject.InvokeMethod("SetDNSServerSearchOrder", paramDnsServer, null)["returnValue"]);
                if (dnsResult != 0 && dnsResult != 1)
                {
                    string msg = $"Failed to update DNS server error code : {dnsResult}";
                    _logger.LogError(msg);
                    // On failure, the same call without a server list is made before throwing.
                    networkObject.InvokeMethod("SetDNSServerSearchOrder", null);
                    throw new BmrException(dnsResult, msg);
                }
            }
        }

        /// <summary>
        /// Returns the first IP-enabled adapter whose Caption matches exactly, and the caller owns
        /// that object. Adapters that do not match are disposed as the loop passes them.
        /// </summary>
        private ManagementObject GetNetworkManagementObject(string caption)
        {
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            using ManagementObjectCollection results = searcher.Get();

            foreach (ManagementObject mo in results.Cast<ManagementObject>())
            {
                if (caption.Equals((string)mo["Caption"]))
                {
                    return mo;
                }
                mo.Dispose();
            }

            // Having no match throws a plain Exception, not BmrException, so callers that catch
            // only BmrException will not see it.
            throw new Exception("Unable to find network management object.");
        }

        #endregion
    }


    /// <summary>
    /// Both gather methods add to the same result field, so calling GetDriverNames again on one
    /// instance only adds to the earlier set. GetDrivers uses a new instance for each call.
    /// </summary>
    class GetDriverHelper
    {
        public HashSet<string> GetDriverNames()
        {
            GetSystemDrivers();
            GetThirdPartyDrivers();

            return result;
        }

        private void GetSystemDrivers()
        {
            using ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("SELECT * FROM Win32_SystemDriver");
            using ManagementObjectCollection drivers = searcher.Get();

            foreach (var driver in drivers)
            {
                result.Add((string)driver["DisplayName"]);
                driver.Dispose();
            }
        }

        private void GetThirdPartyDrivers()
        {
            // cmd sets code page 437 and then runs pnputil in the same shell, so the output is
            // produced in that code page.
            string arguments = "/c chcp 437 & pnputil /enum-drivers";
            var executor = new Executor("cmd", arguments);
            var driverInfo = executor.Execute().Output;

            ThirdPartyDriver driver = new ThirdPartyDriver();
            // Only lines with exactly one colon are parsed, so a value that contains a colon is
            // skipped.
            foreach (string line in driverInfo.Split("\n"))
            {
                string[] splits = line.Split(":");
                if (splits.Length != 2) continue;

                string key = splits[0].Trim();
                string value = splits[1].Trim();

                // The fields of each driver record are expected before its "Class Name" line,
                // which closes the record.
                switch (key)
                {
                    case "Original Name":
                        driver.OriginalName = value;
                        break;
                    case "Provider Name":
                        driver.ProviderName = value;
                        break;
                    case "Class Name":
                        // For example, provider "Vendor" and original name "x.inf" give "[Vendor]
                        // x.inf". A field that was never seen is null and adds nothing to the
                        // name.
                        result.Add(driver.GetDisplayName());
                        // A fresh record keeps one driver's fields from carrying over to the next
                        // driver.
                        driver = new ThirdPartyDriver();
                        break;
                }
            }
        }

        private HashSet<string> result = new HashSet<string>();

        class ThirdPartyDriver
        {
            public string OriginalName { get; set; }
            public string ProviderName { get; set; }

            public string GetDisplayName()
            {
                return "[" + ProviderName + "] " + OriginalName;
            }
        }
    }
}
