/*
 * Adds and deletes persistent Windows routes by running the route command through cmd and checking
 * its text output. Add first resolves the adapter IP to an interface index. Both operations then
 * check their arguments with IsSafeArgument before anything runs. Any failure inside the try is
 * logged and rethrown as a RoutingRuleException with the Misc error, so callers get one error type
 * for command failures.
 */
using Zenratec.Hdp.Timeback.Models;
using Zenratec.Hdp.Timeback.Services.Interfaces;
using Zenratec.Hdp.Timeback.Utils;
using System.Net.NetworkInformation;

namespace Zenratec.Hdp.Timeback.Services;

internal class RoutingRuleHelper
{
    private ILogger logger;

    public RoutingRuleHelper(ILogger logger)
    {
        this.logger = logger;
    }

    public void Add(AddRoutingRuleRequest request)
    {
        // This runs outside the try, so an unmatched adapter reaches the caller as AdapterNotFound
        // rather than being turned into Misc.
        var item = FindNetworkInterface(request.Adapter);
        var command = string.Format("route /p add {0} mask {1} {2} if {3}", request.Destination, request.SubnetMask, request.Gateway, item.Index);

        try
        {
            if (!IsSafeArgument(request.Destination) || !IsSafeArgument(request.SubnetMask) || !IsSafeArgument(request.Gateway))
            {
                throw new ArgumentException("Invalid route argument.");
            }

            var result = Execute(command);
            // Success is judged from the command's text: any output lacking "OK!" becomes an
            // exception whose message is that output.
            if (!result.Contains("OK!"))
            {
                throw new Exception(result);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to add route.\n");
            throw new RoutingRuleException(RoutingRuleError.Misc);
        }
    }

    public void Delete(string destination)
    {
        try
        {
            if (!IsSafeArgument(destination))
            {
                throw new ArgumentException("Invalid route argument.");
            }

            var result = Execute("route delete " + destination);
            if (!result.Contains("OK!"))
            {
                throw new Exception(result);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to delete route.\n");
            throw new RoutingRuleException(RoutingRuleError.Misc);
        }
    }

    private string Execute(string command)
    {
        logger.LogInformation(command);

        // chcp 437 runs first in the same shell, so the output arrives in one fixed console code
        // page before it is searched for "OK!".
        return new Executor("cmd", "/c chcp 437 & " + command).Execute().Output.Trim();
    }

    private static bool IsSafeArgument(string? value)
    {
        return !string.IsNullOrEmpty(value) && value.All(c => char.IsAsciiHexDigit(c) || c is '.' or ':' or '*');
    }

    private NetworkInterfaceInfo FindNetworkInterface(string ipAddress)
    {
        // Returns the first interface whose IPv4 list holds exactly the given address text; the
        // adapter is matched by address, not by name.
        foreach (var item in NetworkUtils.GetAvailableNetworkInterfaces())
        {
            var info = new NetworkInterfaceInfo(item);
            if (info.Ipv4Addresses.Contains(ipAddress))
            {
                return info;
            }
        }

        logger.LogError("Network interface not found: " + ipAddress + ".");
        throw new RoutingRuleException(RoutingRuleError.AdapterNotFound);
    }
}
