/*
 * Resolves two directories the steps need: the program's install root, and the kit directory,
 * which is read from the registry and cached in a static field.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Zenratec.Talvotor.Timeback.Models;

namespace Zenratec.Talvotor.Timeback.Services
{
    internal static class MediaCreationUtils
    {
        private static string? adkDirectory = null;

        /// <summary>
        /// Returns the parent of the folder holding this assembly: X\bin\app.dll gives X.
        /// </summary>
        public static string GetInstallPath()
        {
            return Directory.GetParent( new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName!)!.FullName;
        }

        public static string GetAdkDirectory()
        {
            if (adkDirectory != null)
            {
                return adkDirectory;
            }
            string? root = (string?) Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Kits\\Installed Roots", "KitsRoot10", null);
            // A missing value throws and leaves the cache empty, so a later call reads the
            // registry again.
            if (root == null)
            {
                throw new Exception("Windows ADK not installed.");
            }
            adkDirectory = Path.Combine(root, "Assessment and Deployment Kit");
            return adkDirectory;
        }
    }
}
