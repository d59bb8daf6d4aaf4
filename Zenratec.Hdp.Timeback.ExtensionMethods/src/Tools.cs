using System.Text;

namespace Zenratec.Hdp.Timeback.ExtensionMethods;

internal static class Tools
{
    /// <summary>
    /// Decode the base64 content that HDP sends into its UTF-8 text.
    /// </summary>
    public static string Decode(string content)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(content));
    }
}
