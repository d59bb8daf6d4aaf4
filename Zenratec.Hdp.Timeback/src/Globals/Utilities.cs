/*
 * Supplies a persistent random signing key, random byte buffers and configured HttpClient
 * instances. SigningKey loads or creates the key on its first read and keeps it in a static field,
 * so later reads return the same Base64 text.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Zenratec.Hdp.Timeback.Globals;

public static class Utilities
{
    /// <summary>
    /// A relative path, so it resolves against the process's current working directory.
    /// </summary>
    private readonly static string _keyPath = "key";
    private static byte[] _key = null;

    public static string SigningKey
    {
        get
        {
            if (_key == null)
            {
                if (File.Exists(_keyPath))
                {
                    // An existing file is used as is, whatever its length.
                    _key = File.ReadAllBytes(_keyPath);
                }
                else
                {
                    _key = GetRandomBytes();
                    File.WriteAllBytes(_keyPath, _key);
                }
            }

            return Convert.ToBase64String(_key);
        }
    }

    public static byte[] GetRandomBytes()
    {
        // 64 bytes encode to 88 Base64 characters in SigningKey.
        var bytes = new byte[64];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        return bytes;
    }

    public static HttpClient GetHttpClient(bool verifySsl = true, int timeoutInSecond = 0, string token = "")
    {
        HttpClient httpClient;

        // With verifySsl false, the handler's callback returns true for every server certificate,
        // whatever its errors.
        if (!verifySsl)
        {
            httpClient = new HttpClient(new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback =
                    ((httpRequestMessage, cert, cetChain, policyErrors) =>
                    {
                        return true;
                    })
            });
        }
        else
        {
            httpClient = new HttpClient();
        }

        // Zero or a negative value keeps HttpClient's default timeout.
        if (timeoutInSecond > 0)
        {
            httpClient.Timeout = TimeSpan.FromSeconds(timeoutInSecond);
        }

        // A null or empty token sends no Authorization header. Each call returns a new HttpClient
        // that the caller owns.
        if (!string.IsNullOrEmpty(token))
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return httpClient;
    }
}
