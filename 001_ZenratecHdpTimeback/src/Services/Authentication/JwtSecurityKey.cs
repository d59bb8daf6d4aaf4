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
        File.WriteAllBytes(filePath, bytes);
        return bytes;
    }

    public static SecurityKey Key { get; }
}
