/*
 * Reports as JSON, for example {"disabled":true}, whether the Windows service named "swprv" has
 * its start mode set to Disabled.
 */
using System.ServiceProcess;
using System.Text.Json;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal class CheckServiceStatus : IMethod
{
    public string Invoke(string args)
    {
        var disabled = IsServiceDisabled("swprv");
        return JsonSerializer.Serialize(new
        {
            disabled
        });
    }

    private bool IsServiceDisabled(string name)
    {
        var service = new ServiceController(name);
        return service.StartType == ServiceStartMode.Disabled;
    }
}
