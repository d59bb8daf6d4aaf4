using Microsoft.Extensions.Configuration;

namespace Zenratec.Hdp.Timeback.Globals;

/// <summary>
/// Settings read at startup, for code that is not handed the configuration by DI.
/// </summary>
static class Variables
{
    public static IConfiguration Configuration { get; private set; }

    public static void ReadFromConfig(IConfiguration configuration)
    {
        Configuration = configuration;
    }
}
