/*
 * Adds and deletes Windows routes by running the route command through cmd, after checking each
 * address argument against a character whitelist. Failures in the command step are logged and
 * rethrown as RoutingRuleException with RoutingRuleError.Misc.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;

namespace Zenratec.Hdp.Timeback.Services.System;

internal class RoutingRuleHelper
{
    public RoutingRuleHelper(ILogger logger) => this.logger = logger;

    public void Add(AddRoutingRuleRequest request)
    {
        // The adapter is resolved by one of its IPv4 addresses before the try block, so a missing
        // adapter escapes as AdapterNotFound rather than being turned into Misc.
        var adapterInfo = FindNetworkInterface(request.Adapter);
        var index = adapterInfo.Index;

        var command = $"route /p add {request.Destination} mask {request.SubnetMask} {request.Gateway} if {index}";

        try
        {
            // The command string is built before this check, but it only runs once all three
            // values pass.
            if (!IsSafeArgument(request.Destination) || !IsSafeArgument(request.SubnetMask) ||
                !IsSafeArgument(request.Gateway))
                throw new ArgumentException("Invalid routing rule argument.");

            var output = Execute(command);

            // Success is recognised only by the text OK! in the trimmed output, and any other
            // output becomes the message of the logged exception.
            if (!output.Contains("OK!")) throw new Exception(output);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to add route.\n");
            throw new RoutingRuleException(RoutingRuleError.Misc);
        }
    }

    public void Delete(string destination)
    {
        try
        {
            if (!IsSafeArgument(destination)) throw new ArgumentException("Invalid route destination.");

            var output = Execute("route delete " + destination);

            if (!output.Contains("OK!")) throw new Exception(output);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to delete route.\n");
            throw new RoutingRuleException(RoutingRuleError.Misc);
        }
    }

    private static bool IsSafeArgument(object? value)
        => value is not null && Regex.IsMatch(value.ToString() ?? "", @"^[0-9A-Fa-f.:*]+$");

    private string Execute(string command)
    {
        logger.LogInformation(command);
        // chcp 437 switches the console code page before the route command runs in the same cmd /c
        // call.
        return new Executor("cmd", "/c chcp 437 & " + command).Execute().Output.Trim();
    }

    private NetworkInterfaceInfo FindNetworkInterface(string ipAddress)
    {
        foreach (var ni in NetworkUtils.GetNetworkInterfaces())
        {
            var info = new NetworkInterfaceInfo(ni);
            if (info.Ipv4Addresses.Contains(ipAddress)) return info;
        }

        logger.LogError("Network interface not found: " + ipAddress + ".");
        throw new RoutingRuleException(RoutingRuleError.AdapterNotFound);
    }

    private readonly ILogger logger;
}
