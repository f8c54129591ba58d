/*
 * Keeps one 32-byte link key per device id in the Windows credential store as a generic
 * credential, through the advapi32 Cred* functions. Target builds the name that Save, Load and
 * Delete share, so all three reach the same entry. Save copies the key into unmanaged memory for
 * CredWrite. Load copies the blob out before CredFree releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace SolneNix
{
    // The helper's key is stored with Windows Credential Manager.
    internal static class LinkKeyStore
    {
        /// <summary>
        /// Values passed to the Cred* calls: a generic credential that is kept on this machine.
        /// </summary>
        private const int CRED_TYPE_GENERIC = 1;
        private const int CRED_PERSIST_LOCAL_MACHINE = 2;

        /// <summary>
        /// The field order must match the native CREDENTIALW, because Save passes this by ref and
        /// Load reads it back with PtrToStructure; the Unicode CharSet marshals the strings as
        /// wide.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public int Flags, Type;
            public string TargetName, Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist, AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias, UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref CREDENTIAL c, int flags);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr c);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);
        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr c);

        private static string Target(string deviceId)
        {
            return "SolneNix link key/" + deviceId;
        }

        /// <summary>
        /// One credential per device id, under the target "SolneNix link key/" plus the id.
        /// </summary>
        public static void Save(string deviceId, byte[] key)
        {
            // CredentialBlob is a pointer, so the key is copied into unmanaged memory, which the
            // finally frees whether CredWrite succeeds or throws.
            var blob = Marshal.AllocHGlobal(key.Length);
            try
            {
                Marshal.Copy(key, 0, blob, key.Length);
                var c = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = Target(deviceId),
                    CredentialBlobSize = key.Length,
                    CredentialBlob = blob,
                    Persist = CRED_PERSIST_LOCAL_MACHINE,
                    UserName = "pelnevio",
                };
                if (!CredWrite(ref c, 0)) throw new SealException("couldn't save the link key");
            }
            finally { Marshal.FreeHGlobal(blob); }
        }

        public static byte[] Load(string deviceId)
        {
            IntPtr p;
            // A missing entry and a failed read both give null, so the caller can't tell them
            // apart.
            if (!CredRead(Target(deviceId), CRED_TYPE_GENERIC, 0, out p)) return null;
            try
            {
                var c = (CREDENTIAL)Marshal.PtrToStructure(p, typeof(CREDENTIAL));
                var key = new byte[c.CredentialBlobSize];
                Marshal.Copy(c.CredentialBlob, key, 0, key.Length);
                // Only a 32-byte blob is returned; for example, a 16-byte blob comes back as null.
                return key.Length == 32 ? key : null;
            }
            finally { CredFree(p); }
        }

        public static void Delete(string deviceId)
        {
            // The result is ignored, so deleting a key that isn't there passes silently.
            CredDelete(Target(deviceId), CRED_TYPE_GENERIC, 0);
        }
    }
}
