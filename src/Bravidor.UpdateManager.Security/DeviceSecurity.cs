/*
 * Guards the machine-wide paths that the SYSTEM device run relies on: the install folder under
 * Program Files, its executable and the shared data folder under ProgramData. Each path check
 * refuses reparse points. It also refuses a path whose owner is not one of the three SIDs in
 * Trusted, or one where any Allow rule that applies to the object itself gives write-type rights
 * to another SID. ValidateInstall walks from the install folder up to Program Files and then
 * checks the executable's signature. EnsureDataRoot creates the data folder with a protected
 * descriptor if it is absent, then ValidateData checks everything beneath it. VerifyHash and
 * VerifySignature tie a single file to a SHA-256 value or a signer name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
namespace Bravidor.UpdateManager.Security
{
    public static class DeviceSecurity
    {
        public static string InstallRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Example Vendor", "Software Update Manager"); } }
        public static string DataRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravidor.SoftwareUpdateManager"); } }
        public static bool IsSystem { get { return System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem; } }
        public static bool IsAdministrator { get { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); } }
        /// <summary>
        /// The first two are the well-known SIDs for LocalSystem and the built-in Administrators
        /// group; the third is a fixed service SID, compared as a string.
        /// </summary>
        private static bool Trusted(string sid) { return sid == "S-1-5-18" || sid == "S-1-5-32-544" || sid == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"; }
        public static void ValidateDescriptor(System.Security.AccessControl.FileSystemSecurity security, bool parentAnchor=false)
        {
            var owner = (System.Security.Principal.SecurityIdentifier)security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
            // Ownership is checked first, because an owner can rewrite the DACL whatever its rules
            // currently say.
            if (!Trusted(owner.Value)) throw new InvalidOperationException("Device path has an untrusted owner.");
            var writeMask = System.Security.AccessControl.FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes | System.Security.AccessControl.FileSystemRights.DeleteSubdirectoriesAndFiles | System.Security.AccessControl.FileSystemRights.WriteAttributes | System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ChangePermissions | System.Security.AccessControl.FileSystemRights.TakeOwnership;
            // For an anchor parent, only delete, permission and ownership rights count. A parent
            // that lets others add data or create entries still passes, as long as only trusted
            // SIDs can remove it, re-permission it or take it over.
            if (parentAnchor) writeMask = System.Security.AccessControl.FileSystemRights.DeleteSubdirectoriesAndFiles | System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ChangePermissions | System.Security.AccessControl.FileSystemRights.TakeOwnership;
            // GENERIC_WRITE | GENERIC_ALL
            var genericWriteMask = (System.Security.AccessControl.FileSystemRights)(0x40000000 | 0x10000000);
            var rules = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
            // An empty rule list is refused outright instead of passing by default.
            if (rules.Count == 0) throw new InvalidOperationException("Device path has no protective access rules.");
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules)
            {
                // Deny rules and inherit-only rules are skipped because they grant nothing on this
                // object; inherited rules are still read, since GetAccessRules was asked for both
                // explicit and inherited entries.
                if (rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow || (rule.PropagationFlags & System.Security.AccessControl.PropagationFlags.InheritOnly) != 0) continue;
                // Example: a rule giving BUILTIN\Users Modify includes WriteData, so it throws,
                // while a rule giving Users ReadAndExecute matches no bit in either mask and
                // passes.
                if (((rule.FileSystemRights & writeMask) != 0 || (rule.FileSystemRights & genericWriteMask) != 0) && !Trusted(rule.IdentityReference.Value)) throw new InvalidOperationException("A standard user could modify a device path. Reinstall for all users; no permissions were changed.");
            }
        }
        public static void ValidatePath(string path, bool directory, bool parentAnchor=false)
        {
            // The check runs before the descriptor is read, so a junction or symbolic link is
            // refused rather than being judged by its target's permissions.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Device paths cannot be reparse points.");
            System.Security.AccessControl.FileSystemSecurity security = directory ? (System.Security.AccessControl.FileSystemSecurity)new DirectoryInfo(path).GetAccessControl() : new FileInfo(path).GetAccessControl();
            ValidateDescriptor(security, parentAnchor);
        }
        public static void ValidateInstall(string executable)
        {
            // GetFullPath resolves relative parts such as "..\" before the case-insensitive
            // comparison, so only the one expected file name in InstallRoot is accepted.
            if (!string.Equals(Path.GetFullPath(executable), Path.Combine(InstallRoot, "Bravidor.UpdateManager.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Before-sign-in updates require the signed all-users installation in Program Files.");
            var current = InstallRoot; var stop = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Example: with InstallRoot at C:\Program Files\Example Vendor\Software Update
            // Manager, the loop checks that folder, then C:\Program Files\Example Vendor, then
            // C:\Program Files, and stops there; if Program Files is never reached,
            // GetDirectoryName eventually gives null and the next line throws.
            do { ValidatePath(current, true); if (string.Equals(current, stop, StringComparison.OrdinalIgnoreCase)) break; current = Path.GetDirectoryName(current); } while (!string.IsNullOrEmpty(current));
            if (string.IsNullOrEmpty(current)) throw new InvalidOperationException("Invalid protected installation path.");
            // The executable's own descriptor is checked only after every folder above it has
            // passed, and then its signature and publisher are checked.
            ValidatePath(executable, false); VerifySignature(executable, "Example Publisher Inc.");
        }
        public static void EnsureDataRoot()
        {
            // Creating the data folder needs an elevated administrator or SYSTEM, so a standard
            // user gets this message instead of an access error.
            if (!IsAdministrator && !IsSystem) throw new InvalidOperationException("Windows administrator approval is required for device configuration.");
            ValidatePath(Path.GetDirectoryName(DataRoot), true, true);
            if (!Directory.Exists(DataRoot))
            {
                // SDDL: the owner and group are Administrators, and P marks the DACL as protected
                // so nothing is inherited from ProgramData. It grants full access, inherited by
                // subfolders and files, only to SYSTEM and Administrators.
                var security = new System.Security.AccessControl.RawSecurityDescriptor("O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");
                var binary = new byte[security.BinaryLength]; security.GetBinaryForm(binary, 0);
                // The buffer is pinned so its address stays fixed while CreateDirectoryW reads the
                // descriptor, and it is freed even if the call throws.
                var pinned = GCHandle.Alloc(binary, GCHandleType.Pinned);
                try
                {
                    var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = pinned.AddrOfPinnedObject() };
                    // Error 183 lets the call count as done and leaves the existing folder, with
                    // whatever descriptor it already has, to ValidateData; any other failure
                    // throws with the Win32 error code.
                    if (!CreateDirectory(DataRoot, ref attributes) && Marshal.GetLastWin32Error() != 183) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                finally { pinned.Free(); }
            }
            // Validation runs whether the folder was just created or already existed, so a folder
            // made elsewhere must still meet the same rules.
            ValidateData();
        }
        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error read the failure code after
        /// the call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateDirectory(string path, ref SecurityAttributes attributes);
        /// <summary>
        /// Same field order as the native SECURITY_ATTRIBUTES; Inherit stays 0, so the handle is
        /// not inheritable.
        /// </summary>
        private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
        public static void ValidateData()
        {
            ValidatePath(Path.GetDirectoryName(DataRoot), true, true); ValidatePath(DataRoot, true);
            // Depth-first walk with an explicit stack: every subfolder and file under DataRoot is
            // checked with the full write mask, and the first failure stops the walk.
            var pending = new Stack<string>(); pending.Push(DataRoot);
            while (pending.Count > 0) { var current = pending.Pop(); foreach (var directory in Directory.GetDirectories(current)) { ValidatePath(directory, true); pending.Push(directory); } foreach (var file in Directory.GetFiles(current)) ValidatePath(file, false); }
        }
        /// <summary>
        /// BitConverter gives "AB-12-…"; once the hyphens are removed it is 64 hex characters,
        /// compared without regard to case against the expected value.
        /// </summary>
        public static void VerifyHash(string path, string expected) { ValidatePath(path, false); using (var sha = System.Security.Cryptography.SHA256.Create()) using (var stream = File.OpenRead(path)) if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Device runtime hash mismatch: " + Path.GetFileName(path)); }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string File; public IntPtr Handle; public IntPtr Subject; }
        /// <summary>
        /// Field order follows the native WINTRUST_DATA layout that WinVerifyTrust reads by
        /// position, and File points at the unmanaged copy of TrustFile.
        /// </summary>
        private struct TrustData { public uint Size; public IntPtr Policy; public IntPtr Sip; public uint UiChoice; public uint Revocation; public uint UnionChoice; public IntPtr File; public uint StateAction; public IntPtr State; public IntPtr Url; public uint Flags; public uint UiContext; }
        [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        public static void VerifySignature(string file, string publisher)
        {
            var fileData = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), File = file }; var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            var data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), UiChoice = 2, UnionChoice = 1, File = filePtr };
            var guid = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            try
            {
                Marshal.StructureToPtr(fileData, filePtr, false);
                // Any nonzero result is treated as an untrusted signature, before the certificate
                // is looked at.
                if (WinVerifyTrust(new IntPtr(-1), ref guid, ref data) != 0) throw new InvalidOperationException("Device executable signature is not trusted.");
                // Once the chain is trusted, the signer certificate's simple name must equal
                // publisher exactly, with case counting.
                using (var certificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file))
                using (var modern = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate))
                    if (modern.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) != publisher) throw new InvalidOperationException("Unexpected device executable publisher.");
            }
            finally { Marshal.DestroyStructure(filePtr, typeof(TrustFile)); Marshal.FreeHGlobal(filePtr); }
        }
    }
}
