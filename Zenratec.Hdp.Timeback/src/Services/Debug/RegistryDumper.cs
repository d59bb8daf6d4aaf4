/*
 * Reads a registry key from the 64-bit HKLM view and renders it and its subkeys depth-first as
 * text. Each key gets a bracketed path, then one padded "name : value" line per value, then a
 * blank line.
 */
using Microsoft.Win32;
using System.Text;

namespace Zenratec.Hdp.Timeback.Services.Debug
{
    class RegistryDumper
    {
        /// <summary>
        /// Never cleared, so a second Dump on one instance also returns the earlier output; the
        /// builder makes a new instance per call.
        /// </summary>
        private StringBuilder result = new StringBuilder();

        public string Dump(string keyName)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = hklm.OpenSubKey(keyName))
                {
                    CollectResult(subKey);
                    return result.ToString();
                }
            }
        }

        private void CollectResult(RegistryKey key)
        {
            // A missing key makes OpenSubKey return null, so the result stays empty.
            if (key == null)
            {
                return;
            }

            result.AppendLine($"[{key.Name}]");

            var valueNames = key.GetValueNames();
            foreach (var name in valueNames)
            {
                var value = key.GetValue(name);
                result.AppendLine($"{name,-15} : {value}");
            }
            result.AppendLine();

            var subKeyNames = key.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames)
            {
                using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                {
                    CollectResult(subKey);
                }
            }
        }
    }
}
