using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Zenratec.Hdp.Timeback.Utils.PInvoke
{
    /// <summary>
    /// The token and credential-store calls of the sign-in and quick setup.
    /// </summary>
    public partial class Win32Api
    {
        public const int ERROR_NOT_FOUND = 1168;

        const int TokenGroups = 2;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation,
                                               int tokenInformationLength, out int returnLength);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredDelete(string target, uint type, uint flags);

        [DllImport("advapi32.dll")]
        static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// The SIDs (as S-1-... strings) and attributes of every group in the token.
        /// </summary>
        public static List<(string Sid, uint Attributes)> GetTokenGroups(IntPtr token)
        {
            // This first call passes no buffer and only learns the needed size in length. Its
            // false return is expected here and not checked.
            GetTokenInformation(token, TokenGroups, IntPtr.Zero, 0, out int length);
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenGroups, buffer, length, out length))
                {
                    throw new Win32ApiException(Marshal.GetLastWin32Error());
                }

                // The buffer holds GroupCount followed by an inline array of SID_AND_ATTRIBUTES.
                // OffsetOf finds where the array starts, padding included, and entries are SizeOf
                // apart.
                var count = Marshal.PtrToStructure<TOKEN_GROUPS>(buffer).GroupCount;
                var first = buffer + (int)Marshal.OffsetOf<TOKEN_GROUPS>(nameof(TOKEN_GROUPS.Groups));
                var groups = new List<(string, uint)>();
                for (var i = 0; i < count; i++)
                {
                    var group = Marshal.PtrToStructure<SID_AND_ATTRIBUTES>(first + i * Marshal.SizeOf<SID_AND_ATTRIBUTES>());
                    // Each SID pointer points into buffer, so it is turned into its string before
                    // the buffer is freed.
                    groups.Add((new SecurityIdentifier(group.Sid).Value, group.Attributes));
                }
                return groups;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Reads a generic credential of the Windows credential store.
        /// </summary>
        public static (string UserName, string Password) ReadCredential(string target)
        {
            // Only generic credentials are read. A missing target fails with ERROR_NOT_FOUND
            // (1168), which is thrown as Win32ApiException.
            if (!CredRead(target, (uint)CredentialType.Generic, 0, out IntPtr pointer))
            {
                throw new Win32ApiException(Marshal.GetLastWin32Error());
            }
            try
            {
                var credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
                var userName = Marshal.PtrToStringUni(credential.UserName) ?? "";
                // CredentialBlobSize counts bytes and the blob is read as UTF-16, so a 20-byte
                // blob gives 10 characters and needs no terminator.
                var password = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
                return (userName, password);
            }
            finally
            {
                // The strings were copied out above, so the block CredRead allocated can be freed
                // even on the return path.
                CredFree(pointer);
            }
        }

        public static void DeleteCredential(string target)
        {
            if (!CredDelete(target, (uint)CredentialType.Generic, 0))
            {
                throw new Win32ApiException(Marshal.GetLastWin32Error());
            }
        }
    }
}
