namespace Zenratec.Hdpb.Agent.Wpf.Common;

public static class UrlUtils
{
    /// <summary>
    /// Returns the host of the URL with its port when not the default, e.g. "nas:8443" for
    /// "https://nas:8443/path"; text that is no absolute URL is returned as it is.
    /// </summary>
    public static string GetHost(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return url ?? "";
        }

        return uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
    }
}
