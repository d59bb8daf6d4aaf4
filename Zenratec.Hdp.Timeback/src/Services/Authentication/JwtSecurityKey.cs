/*
 * Holds the symmetric key that signs JWTs. The static constructor loads it once from a versioned
 * file under ProgramDataFolder, or generates and saves new bytes when that file is missing or not
 * exactly 256 bytes. GetLegacyKeyPaths lists older key files that still exist.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Zenratec.Hdp.Timeback.Globals;

namespace Zenratec.Hdp.Timeback.Services.Authentication;

public static class JwtSecurityKey
{
    const int version = 0;
    const int length = 256;

    static JwtSecurityKey()
    {
        Key = new SymmetricSecurityKey(GetData());
    }

    private static byte[] GetData()
    {
        // With version 0 this is key_0 in the agent's ProgramData folder.
        var filePath = Path.Combine(Application.ProgramDataFolder, $"key_{version}");

        if (File.Exists(filePath))
        {
            var readBytes = File.ReadAllBytes(filePath);
            if (readBytes.Length == length)
            {
                return readBytes;
            }
        }

        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[length];
        rng.GetBytes(bytes);
        // Overwrites a wrong-length file. If the write throws, the static constructor fails and
        // the type cannot be used for the rest of the process.
        File.WriteAllBytes(filePath, bytes);
        return bytes;
    }

    public static SecurityKey Key { get; }

    /// <summary>
    /// The keys that signed tokens before key_{version}: the unversioned "key" that
    /// Globals.Utilities.SigningKey writes, and the key files of earlier versions.
    /// </summary>
    public static string[] GetLegacyKeyPaths()
    {
        var paths = new List<string> { "key" };
        // With version 0 the loop adds nothing, so only the relative "key" path is checked.
        for (var i = 0; i < version; i++)
        {
            paths.Add(Path.Combine(Application.ProgramDataFolder, $"key_{i}"));
        }

        return paths.Where(File.Exists).ToArray();
    }
}
