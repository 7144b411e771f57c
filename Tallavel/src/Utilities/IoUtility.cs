/*
 * Provides static file-system helpers for several jobs: locating the running assembly and
 * well-known folders, creating, probing and deleting files and directories, adjusting Windows ACLs
 * and attributes, reading PKCS #7 signature data from a file, and reading or writing text and
 * bytes with BOM-based encoding detection. The write helpers share one sequence.
 * FileSafeNormalAccessible resets attributes and grants the current user full control, then
 * deletes the target or creates its parent. A FileStream in Create mode is filled next, and the
 * file is normalized again afterwards. The static constructor fills the security identifiers that
 * the create, delete and normalize helpers hand to the ACL methods, and the invalid-character
 * lists are built lazily on first request. Many failures are reported to TelemetryApi and the NLog
 * logger and turned into a false, empty or unchanged result rather than thrown, so callers usually
 * check return values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using NLog;
using Tallavel.Security;
using Tallavel.Utilities.Api;

namespace Tallavel.Utilities
{
    public static class IoUtility
    {
        /// <summary>
        /// UTF-8 is the fallback for reads and writes whenever a caller passes no encoding;
        /// StreamWriteString encodes with GetBytes, so text written here carries no byte order mark
        /// even though UTF-8 defines one.
        /// </summary>
        public static readonly Encoding DefaultEncoding = Encoding.UTF8;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The built-in Users group stands in whenever an ACL helper receives a null sid; it is
        /// created in a field initializer, so it is set before the static constructor body runs.
        /// </summary>
        public static readonly SecurityIdentifier DefaultSecurityUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        public static readonly SecurityIdentifier DefaultSecurityEveryone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        /// <summary>
        /// Left null if the current Windows identity cannot be read; DirectoryCreate,
        /// DirectoryDelete and FileSafeNormalAccessible pass it on regardless, and the ACL helpers
        /// then substitute the Users group.
        /// </summary>
        public static readonly SecurityIdentifier DefaultSecurityCurrentUser;
        public static readonly SecurityIdentifier DefaultSecuritySystem;
        /// <summary>
        /// Holds Users, LocalSystem and the current user in that order, omitting any that the
        /// static constructor failed to obtain.
        /// </summary>
        public static readonly SecurityIdentifier[] DefaultSecurityAllAccess;

        /// <summary>
        /// Appended as the last folder by the Get*Path helpers when appendApp is true.
        /// </summary>
        public const string APP_FOLDER_SUFFIX = "Tallavel";

        /// <summary>
        /// Lazily built caches behind FileGetInvalidNameChars and PathGetInvalidChars; null means
        /// not yet built.
        /// </summary>
        private static List<char> _invalidFileNameCharacters;
        private static List<char> _invalidPathCharacters;
        /// <summary>
        /// The alternation tries \r\n before the single characters, so a Windows line break becomes
        /// one newline rather than two.
        /// </summary>
        private static readonly Regex _newLineRegex = new Regex("\\r\\n|\\r|\\n", RegexOptions.Compiled);

        /// <summary>
        /// Arguments passed to WinCrypt.CryptQueryObject and CryptMsgGetParam in FileGetSignedCms.
        /// </summary>
        private const int CertQueryObjectFile = 1;
        private const int CertQueryContentFlagsPkcs7 = 1792;
        private const int CertQueryFormatFlagAll = 14;
        private const int CmsgEncodedMessage = 29;

        /// <summary>
        /// The bit values match the weights inside one chmod octal digit, so a combination cast to
        /// int is that digit, for example Read|Write gives 6.
        /// </summary>
        [Flags]
        private enum UnixFileSystemRights
        {
            None = 0,
            Execute = 1,
            Write = 2,
            Read = 4
        }

        /// <summary>
        /// Selects which of the three chmod digit positions receive the rights; All is the union
        /// 1|2|4 and is skipped when digits are produced.
        /// </summary>
        [Flags]
        private enum UnixFileSystemPermissionsTargets
        {
            None = 0,
            Owner = 1,
            Group = 2,
            Other = 4,
            All = 7
        }

        /// <summary>
        /// Each lookup is guarded separately, so a failure leaves only that field null instead of
        /// failing type initialization.
        /// </summary>
        static IoUtility()
        {
            try { DefaultSecurityCurrentUser = WindowsIdentity.GetCurrent().User; }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex); }

            try { DefaultSecuritySystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex); }

            // The null checks keep the array free of holes when a lookup above failed.
            var allAccess = new List<SecurityIdentifier>();
            if (DefaultSecurityUsers != null) { allAccess.Add(DefaultSecurityUsers); }
            if (DefaultSecuritySystem != null) { allAccess.Add(DefaultSecuritySystem); }
            if (DefaultSecurityCurrentUser != null) { allAccess.Add(DefaultSecurityCurrentUser); }
            DefaultSecurityAllAccess = allAccess.ToArray();
        }

        /// <summary>
        /// Only Read and Write are mapped, so the result never contains Execute;
        /// FileAccess.ReadWrite gives Read|Write, which is 6.
        /// </summary>
        private static UnixFileSystemRights UnixFileSystemRightsFromFileAccess(FileAccess access)
        {
            var rights = UnixFileSystemRights.None;

            if ((access & FileAccess.Read) == FileAccess.Read)
            {
                rights |= IoUtility.UnixFileSystemRights.Read;
            }

            if ((access & FileAccess.Write) == FileAccess.Write)
            {
                rights |= IoUtility.UnixFileSystemRights.Write;
            }

            return rights;
        }

        /// <summary>
        /// FileSystemRights.Read and Write are multi-bit composites, so each test needs every bit
        /// of the composite. FullControl contains them all plus ExecuteFile and maps to 7, while
        /// ReadData alone maps to nothing.
        /// </summary>
        private static UnixFileSystemRights UnixFileSystemRightsFromFileSystemRights(System.Security.AccessControl.FileSystemRights rights)
        {
            var unixFileSystemRights = UnixFileSystemRights.None;

            if ((rights & System.Security.AccessControl.FileSystemRights.Read) == System.Security.AccessControl.FileSystemRights.Read)
            {
                unixFileSystemRights |= IoUtility.UnixFileSystemRights.Read;
            }

            if ((rights & System.Security.AccessControl.FileSystemRights.Write) == System.Security.AccessControl.FileSystemRights.Write)
            {
                unixFileSystemRights |= IoUtility.UnixFileSystemRights.Write;
            }

            if ((rights & System.Security.AccessControl.FileSystemRights.ExecuteFile) == System.Security.AccessControl.FileSystemRights.ExecuteFile)
            {
                unixFileSystemRights |= IoUtility.UnixFileSystemRights.Execute;
            }

            return unixFileSystemRights;
        }

        /// <summary>
        /// The flags accumulate, so a sid that matches several checks spreads to several targets.
        /// Everyone yields All, anonymous and guest yield Other, domain users and authenticated
        /// users yield Group, and Users or any account sid yields Owner. A sid matching none yields
        /// None, which later becomes all zero digits.
        /// </summary>
        private static UnixFileSystemPermissionsTargets UnixFileSystemPermissionsFromSid(SecurityIdentifier sid)
        {
            var permissions = UnixFileSystemPermissionsTargets.None;

            if (sid.IsWellKnown(WellKnownSidType.WorldSid))
            {
                permissions |= IoUtility.UnixFileSystemPermissionsTargets.All;
            }

            if (sid.IsWellKnown(WellKnownSidType.AnonymousSid))
            {
                permissions |= IoUtility.UnixFileSystemPermissionsTargets.Other;
            }

            if (sid.IsWellKnown(WellKnownSidType.AccountGuestSid))
            {
                permissions |= IoUtility.UnixFileSystemPermissionsTargets.Other;
            }

            if (sid.IsWellKnown(WellKnownSidType.AccountDomainUsersSid))
            {
                permissions |= IoUtility.UnixFileSystemPermissionsTargets.Group;
            }

            if (sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid))
            {
                permissions |= IoUtility.UnixFileSystemPermissionsTargets.Group;
            }

            if (sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid))
            {
                permissions |= IoUtility.UnixFileSystemPermissionsTargets.Owner;
            }

            if (sid.IsAccountSid())
            {
                permissions |= IoUtility.UnixFileSystemPermissionsTargets.Owner;
            }

            return permissions;
        }

        /// <summary>
        /// Both overloads convert the sid and their rights input to the enum pair before the digit
        /// builder runs.
        /// </summary>
        private static string UnixCalculateFileSystemChmod(SecurityIdentifier sid, FileAccess access)
        {
            var rights = UnixFileSystemRightsFromFileAccess(access);
            return UnixCalculateFileSystemChmod(UnixFileSystemPermissionsFromSid(sid), rights);
        }

        private static string UnixCalculateFileSystemChmod(SecurityIdentifier sid, System.Security.AccessControl.FileSystemRights rights)
        {
            var unixFileSystemRights = UnixFileSystemRightsFromFileSystemRights(rights);
            return UnixCalculateFileSystemChmod(UnixFileSystemPermissionsFromSid(sid), unixFileSystemRights);
        }

        /// <summary>
        /// Emits one digit for each single-bit target value, in the order EnumUtility.EnumGetValues
        /// returns them, and skips None and All. A selected target gets the rights as a decimal
        /// digit and the others get 0. With the values in declaration order, an account sid with
        /// FullControl gives "700" and Everyone with FileAccess.Read gives "444".
        /// </summary>
        private static string UnixCalculateFileSystemChmod(UnixFileSystemPermissionsTargets targets, UnixFileSystemRights rights)
        {
            var chmod = "";

            foreach (var target in EnumUtility.EnumGetValues<IoUtility.UnixFileSystemPermissionsTargets>())
            {
                switch (target)
                {
                    case UnixFileSystemPermissionsTargets.None: break;
                    case UnixFileSystemPermissionsTargets.All: break;
                    default:
                        if ((targets & target) == target)
                        {
                            chmod += ((int)rights).ToString();
                        }
                        else
                        {
                            chmod += "0";
                        }
                        break;
                }
            }

            return chmod;
        }

        /// <summary>
        /// Used by GetSpecialFolderPathWin32 when Environment.GetFolderPath returns an empty
        /// string.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetFolderPath")]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

        /// <summary>
        /// The Common variants resolve from the assembly that contains this class, not from the
        /// caller's assembly.
        /// </summary>
        public static string AssemblyGetCommonFullName()
        {
            return AssemblyGetFileFullName(Assembly.GetExecutingAssembly());
        }

        public static FileInfo AssemblyGetCommonFileInfo()
        {
            return AssemblyGetFileInfo(Assembly.GetExecutingAssembly());
        }

        public static string AssemblyGetCommonParentDirectoryFullName()
        {
            return AssemblyGetParentDirectoryFullName(Assembly.GetExecutingAssembly());
        }

        public static DirectoryInfo AssemblyGetCommonParentDirectoryInfo()
        {
            return AssemblyGetParentDirectoryInfo(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Uses the runtime type, so an instance of a derived class resolves to the assembly that
        /// defines the derived type.
        /// </summary>
        public static string AssemblyGetFileFullName(object instance)
        {
            return AssemblyGetFileFullName(instance.GetType());
        }

        public static string AssemblyGetFileFullName(Type type)
        {
            return AssemblyGetFileFullName(type.Assembly);
        }

        /// <summary>
        /// A null assembly gives an empty string. An empty CodeBase, or any exception while parsing
        /// it, falls back to Assembly.Location.
        /// </summary>
        public static string AssemblyGetFileFullName(Assembly assembly)
        {
            if (assembly == null) { return string.Empty; }
            try
            {
                string assemblyCodeBase = assembly.CodeBase;
                if (!string.IsNullOrEmpty(assemblyCodeBase))
                {
                    // CodeBase is a URI, so UriBuilder extracts its path and UnescapeDataString
                    // restores escaped characters, for example %20 becomes a space, before
                    // GetFullPath normalizes the separators.
                    UriBuilder uri = new UriBuilder(assemblyCodeBase);
                    return Path.GetFullPath(Uri.UnescapeDataString(uri.Path));
                }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            return assembly.Location;
        }

        /// <summary>
        /// Only wraps the resolved path; the file is not checked for existence.
        /// </summary>
        public static FileInfo AssemblyGetFileInfo(object instance)
        {
            return new FileInfo(AssemblyGetFileFullName(instance));
        }

        public static FileInfo AssemblyGetFileInfo(Type type)
        {
            return new FileInfo(AssemblyGetFileFullName(type));
        }

        public static FileInfo AssemblyGetFileInfo(Assembly assembly)
        {
            return new FileInfo(AssemblyGetFileFullName(assembly));
        }

        public static string AssemblyGetParentDirectoryFullName(object instance)
        {
            return Path.GetDirectoryName(AssemblyGetFileFullName(instance));
        }

        public static string AssemblyGetParentDirectoryFullName(Type type)
        {
            return Path.GetDirectoryName(AssemblyGetFileFullName(type));
        }

        public static string AssemblyGetParentDirectoryFullName(Assembly assembly)
        {
            return Path.GetDirectoryName(AssemblyGetFileFullName(assembly));
        }

        public static DirectoryInfo AssemblyGetParentDirectoryInfo(object instance)
        {
            FileInfo fileInfo = AssemblyGetFileInfo(instance);
            return fileInfo == null ? null : fileInfo.Directory;
        }

        public static DirectoryInfo AssemblyGetParentDirectoryInfo(Type type)
        {
            FileInfo fileInfo = AssemblyGetFileInfo(type);
            return fileInfo == null ? null : fileInfo.Directory;
        }

        public static DirectoryInfo AssemblyGetParentDirectoryInfo(Assembly assembly)
        {
            FileInfo fileInfo = AssemblyGetFileInfo(assembly);
            return fileInfo == null ? null : fileInfo.Directory;
        }

        /// <summary>
        /// Combines the machine-wide application data folder with APP_FOLDER_SUFFIX unless
        /// appendApp is false; the folder is only composed, never created.
        /// </summary>
        public static string GetCommonAppDataPath(bool appendApp = true)
        {
            var path = GetSpecialFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!appendApp) { return path; }
            return Path.Combine(path, APP_FOLDER_SUFFIX);
        }

        /// <summary>
        /// roaming selects ApplicationData; the default selects LocalApplicationData.
        /// </summary>
        public static string GetUserAppDataPath(bool appendApp = true, bool roaming = false)
        {
            var path = GetSpecialFolderPath(roaming
                ? Environment.SpecialFolder.ApplicationData
                : Environment.SpecialFolder.LocalApplicationData);
            if (!appendApp) { return path; }
            return Path.Combine(path, APP_FOLDER_SUFFIX);
        }

        /// <summary>
        /// Reads TEMP from the machine-level environment block rather than the process one, so a
        /// per-user TEMP setting does not affect the result.
        /// </summary>
        public static string GetCommonTempPath(bool appendApp = true)
        {
            var path = Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine);
            return appendApp ? Path.Combine(path, APP_FOLDER_SUFFIX) : path;
        }

        public static string GetUserTempPath(bool appendApp = true)
        {
            var path = Path.GetTempPath();
            return appendApp ? Path.Combine(path, APP_FOLDER_SUFFIX) : path;
        }

        /// <summary>
        /// Environment.GetFolderPath yields an empty string when a folder is unavailable, and only
        /// then is the shell API consulted.
        /// </summary>
        public static string GetSpecialFolderPath(Environment.SpecialFolder specialFolder)
        {
            string folder = Environment.GetFolderPath(specialFolder);
            if (string.IsNullOrEmpty(folder))
            {
                folder = GetSpecialFolderPathWin32(specialFolder);
            }
            return folder;
        }

        /// <summary>
        /// The enum value is passed unchanged as the folder id, and 260 characters are reserved for
        /// the result; if the call writes nothing, the empty builder yields an empty string.
        /// </summary>
        public static string GetSpecialFolderPathWin32(Environment.SpecialFolder folder)
        {
            var sb = new StringBuilder(260);
            SHGetFolderPath(IntPtr.Zero, (int)folder, IntPtr.Zero, 0, sb);
            return sb.ToString();
        }

        /// <summary>
        /// A rooted path whose root is exactly the directory separator counts as relative, so on
        /// Windows "\data\x" returns false while "C:\data\x" returns true. Null, empty and
        /// whitespace input return false.
        /// </summary>
        public static bool PathIsAbsolute(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { return false; }
            if (!Path.IsPathRooted(path)) { return false; }

            var pathRoot = Path.GetPathRoot(path);
            return !pathRoot.Equals(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// A non-absolute path is combined with root, which defaults to this assembly's directory,
        /// so "cfg\a.json" becomes &lt;assembly dir&gt;\cfg\a.json. An absolute path is returned
        /// untouched.
        /// </summary>
        public static string PathToAbsolute(string path, string root = null)
        {
            if (PathIsAbsolute(path)) { return path; }
            if (string.IsNullOrEmpty(root)) { root = AssemblyGetParentDirectoryFullName(Assembly.GetExecutingAssembly()); }
            return System.IO.Path.Combine(root, path);
        }

        /// <summary>
        /// Splits both paths on either separator and counts the leading segments that match
        /// case-insensitively. It then emits one ".." step for each remaining segment of fromPath,
        /// followed by the rest of toPath. For example, from C:\a\b\c to C:\a\d\e.txt shares 2
        /// segments and leaves 2 steps up, giving ..\..\d\e.txt. fromPath is treated as a
        /// directory, and separator replaces the platform separator in the output.
        /// </summary>
        public static string PathToRelative(string fromPath, string toPath, string separator = null)
        {
            var parts1 = fromPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            var parts2 = toPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // Zip stops at the shorter array and TakeWhile stops at the first mismatch, so only an
            // unbroken shared prefix counts.
            var commonStart = parts1.Zip(parts2, (x, y) => string.Compare(x, y, true) == 0).TakeWhile(x => x).Count();
            if (string.IsNullOrEmpty(separator)) { separator = Path.DirectorySeparatorChar.ToString(); }
            return string.Join("", Enumerable.Range(0, parts1.Length - commonStart).Select(x => ".." + separator)) + string.Join(separator, parts2.Skip(commonStart));
        }

        /// <summary>
        /// With pathIsFile the last segment is dropped first, so passing a file's full name creates
        /// the folder that contains it.
        /// </summary>
        public static bool DirectoryCreate(string directoryFullName, bool pathIsFile = false)
        {
            var fullName = directoryFullName;
            if (pathIsFile) { fullName = System.IO.Path.GetDirectoryName(directoryFullName); }
            return DirectoryCreate(new System.IO.DirectoryInfo(fullName));
        }

        /// <summary>
        /// Recurses up through missing parents before creating this directory, so the chain is
        /// built outermost first. Each newly created directory then gets an inheriting FullControl
        /// rule for the current user. The final Directory.Exists check is the result, so a
        /// directory that already existed returns true without any ACL change.
        /// </summary>
        public static bool DirectoryCreate(DirectoryInfo directory)
        {
            try
            {
                if (!Directory.Exists(directory.Parent.FullName))
                {
                    try
                    {
                        if (DirectoryCreate(directory.Parent))
                        {
                            // Refresh clears the DirectoryInfo's cached state after the parent
                            // chain has changed.
                            directory.Refresh();
                        }
                    }
                    catch (Exception ex)
                    {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "An error occurred.");
                    }
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                TelemetryApi.Instance.SendException(ex);
            }

            try
            {
                if (!System.IO.Directory.Exists(directory.FullName))
                {
                    System.IO.Directory.CreateDirectory(directory.FullName);

                    try
                    {
                        // The rule carries container and object inheritance (see
                        // DirectorySecurity), so files and subfolders created later pick it up.
                        DirectorySetAccessControl(directory.FullName, DefaultSecurityCurrentUser, System.Security.AccessControl.FileSystemRights.FullControl);
                        directory.Refresh();
                    }
                    catch (Exception ex)
                    {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "An error occurred.");
                    }
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error occurred.");
            }

            return System.IO.Directory.Exists(directory.FullName);
        }

        /// <summary>
        /// A null DirectoryInfo and a missing directory both count as empty, while a listing
        /// failure such as denied access counts as not empty.
        /// </summary>
        public static bool DirectoryIsEmpty(DirectoryInfo directory)
        {
            return directory == null || DirectoryIsEmpty(directory.FullName);
        }

        /// <summary>
        /// Subdirectories are checked first, so &amp;&amp; skips the file listing when a subfolder
        /// exists.
        /// </summary>
        public static bool DirectoryIsEmpty(string directory)
        {
            if (!DirectoryExists(directory)) { return true; }
            try
            {
                return System.IO.Directory.GetDirectories(directory).Length == 0 && System.IO.Directory.GetFiles(directory).Length == 0;
            }
            catch { return false; }
        }

        public static bool DirectoryExists(string path)
        {
            if (string.IsNullOrEmpty(path)) { return false; }
            return Directory.Exists(path);
        }

        public static bool DirectoryExists(DirectoryInfo directory)
        {
            if (directory == null) { return false; }
            return DirectoryExists(directory.FullName);
        }

        /// <summary>
        /// Unlike DirectoryIsEmpty, a missing directory or a listing failure returns false here, so
        /// the two are not exact opposites.
        /// </summary>
        public static bool DirectoryExistsAndNotEmpty(string path)
        {
            if (!DirectoryExists(path)) { return false; }
            var directoryInfo = new DirectoryInfo(path);
            try { return directoryInfo.GetFiles().Length > 0 || directoryInfo.GetDirectories().Length > 0; }
            catch { return false; }
        }

        public static bool DirectoryExistsAndNotEmpty(DirectoryInfo directory)
        {
            return directory != null && DirectoryExistsAndNotEmpty(directory.FullName);
        }

        /// <summary>
        /// Returns true for a path that does not exist. The current user is first granted
        /// FullControl, then files go through FileDelete, which resets attributes such as read-only
        /// that would block removal, and subdirectories are deleted recursively. Directory.Delete
        /// removes what is left. Each stage logs and continues on failure, and the final existence
        /// check decides the result.
        /// </summary>
        public static bool DirectoryDelete(string path, bool recursive = true)
        {
            if (!DirectoryExists(path)) { return true; }

            try
            {
                DirectorySetAccessControl(path, DefaultSecurityCurrentUser, System.Security.AccessControl.FileSystemRights.FullControl);
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "An error occurred.");
            }

            // Files are handled before subdirectories, and a failure while listing files still
            // lets the subdirectory pass run.
            if (recursive)
            {
                try
                {
                    foreach (var subFile in Directory.GetFiles(path))
                    {
                        FileDelete(subFile);
                    }
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "An error occurred.");
                }
            }

            if (recursive)
            {
                try
                {
                    foreach (var subDirectory in Directory.GetDirectories(path))
                    {
                        DirectoryDelete(subDirectory);
                    }
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "An error occurred.");
                }
            }

            try
            {
                // With recursive false this succeeds only on an already empty directory; otherwise
                // the exception is logged and the method returns false.
                Directory.Delete(path, recursive);
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex); }

            return !DirectoryExists(path);
        }

        public static bool DirectoryDelete(DirectoryInfo directory, bool recursive = true)
        {
            return directory != null && DirectoryDelete(directory.FullName, recursive);
        }

        public static void DirectorySetAccessControl(string directoryFullName, SecurityIdentifier sid = null, System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl)
        {
            DirectorySetAccessControl(new DirectoryInfo(directoryFullName), sid, rights);
        }

        /// <summary>
        /// Reads the current ACL, adds or replaces the allow rule for sid, and writes the ACL back;
        /// a null sid means the Users group. InvalidOperationException is swallowed without
        /// logging, other exceptions are logged, and nothing is thrown from the ACL step.
        /// </summary>
        public static void DirectorySetAccessControl(DirectoryInfo info, SecurityIdentifier sid = null, System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl)
        {
            if (info == null) { return; }
            if (!info.Exists) { return; }

            try
            {
                if (sid == null) { sid = DefaultSecurityUsers; }

                var security = info.GetAccessControl();
                security = DirectorySecurity(security, ref sid, rights);
                info.SetAccessControl(security);
            }
            catch (System.InvalidOperationException) { }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }
        }

        /// <summary>
        /// Builds a new DirectorySecurity that holds only this one rule; it is not applied to any
        /// directory.
        /// </summary>
        public static DirectorySecurity DirectorySecurity(SecurityIdentifier sid = null, System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl)
        {
            return DirectorySecurity(null, ref sid, rights);
        }

        /// <summary>
        /// SetAccessRule removes existing rules for the same sid and access type before adding the
        /// new one, so repeated calls replace the rule rather than stack copies. sid is passed by
        /// ref, so a null input comes back set to the Users group.
        /// </summary>
        public static DirectorySecurity DirectorySecurity(DirectorySecurity directorySecurity, ref SecurityIdentifier sid, System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl)
        {
            if (directorySecurity == null) { directorySecurity = new DirectorySecurity(); }
            if (sid == null) { sid = DefaultSecurityUsers; }

            var rule = new System.Security.AccessControl.FileSystemAccessRule(sid
                , rights
                , System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit
                , System.Security.AccessControl.PropagationFlags.None, AccessControlType.Allow);

            directorySecurity.SetAccessRule(rule);
            return directorySecurity;
        }

        /// <summary>
        /// Strips the directory and extension, so "C:\logs\app.txt" gives "app". Empty input, or a
        /// path that FileInfo rejects, gives an empty string.
        /// </summary>
        public static string FileGetNameNoExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) { return string.Empty; }
            try
            {
                var fileInfo = new FileInfo(fileName);
                if (!string.IsNullOrEmpty(fileInfo.Name))
                {
                    return !string.IsNullOrEmpty(fileInfo.Extension)
                        ? fileInfo.Name.Replace(fileInfo.Extension, "")
                        : fileInfo.Name;
                }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            return string.Empty;
        }

        /// <summary>
        /// Skips null, empty and unusable names and drops exact duplicates while keeping first-seen
        /// order, so "a.txt" and "a.log" both reduce to "a" and appear once. Null input gives an
        /// empty array.
        /// </summary>
        public static string[] FileGetNamesNoExtension(string[] fileNames)
        {
            var retValues = new List<string>();
            if (fileNames == null) { return retValues.ToArray(); }
            foreach (string fileName in fileNames)
            {
                if (string.IsNullOrEmpty(fileName)) { continue; }
                var fn = FileGetNameNoExtension(fileName);
                if (string.IsNullOrEmpty(fn)) { continue; }
                if (!retValues.Contains(fn)) { retValues.Add(fn); }
            }
            return retValues.ToArray();
        }

        /// <summary>
        /// An absolute input comes back from FileInfo.FullName and is therefore normalized, while a
        /// relative input keeps the caller's text, so "logs\app.txt" gives "logs\app". Errors
        /// return the input unchanged.
        /// </summary>
        public static string FileGetFullNameNoExtension(string fileFullName)
        {
            if (string.IsNullOrEmpty(fileFullName)) { return string.Empty; }
            try
            {
                var fileInfo = new FileInfo(fileFullName);
                if (!string.IsNullOrEmpty(fileInfo.Name))
                {
                    return string.IsNullOrEmpty(fileInfo.Extension)
                        ? (PathIsAbsolute(fileFullName) ? fileInfo.FullName : fileFullName)
                        : (PathIsAbsolute(fileFullName) ? fileInfo.FullName.Replace(fileInfo.Extension, "") : fileFullName.Replace(fileInfo.Extension, ""));
                }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            return fileFullName;
        }

        /// <summary>
        /// Applies the same skipping and first-seen de-duplication as FileGetNamesNoExtension, but
        /// keeps the directories.
        /// </summary>
        public static string[] FileGetFullNamesNoExtension(string[] fileFullNames)
        {
            var retValues = new List<string>();
            if (fileFullNames == null) { return retValues.ToArray(); }
            foreach (string fileFullName in fileFullNames)
            {
                if (string.IsNullOrEmpty(fileFullName)) { continue; }
                var fn = FileGetFullNameNoExtension(fileFullName);
                if (string.IsNullOrEmpty(fn)) { continue; }
                if (!retValues.Contains(fn)) { retValues.Add(fn); }
            }
            return retValues.ToArray();
        }

        /// <summary>
        /// The preconditions throw rather than return false: a missing source gives
        /// FileNotFoundException, and an existing destination without overwrite gives
        /// InvalidOperationException. With overwrite, FileDelete removes the destination first, so
        /// read-only attributes do not block the copy. Copy errors are logged and yield false; on
        /// success the new file has Normal attributes and a FullControl rule for the current user.
        /// </summary>
        public static bool FileCopy(string source, string destination, bool overwrite = false)
        {
            if (!FileExists(source)) { throw new System.IO.FileNotFoundException("The source file '" + source + "' does not exist."); }
            if (FileExists(destination))
            {
                if (!overwrite) { throw new System.InvalidOperationException("The destination file '" + destination + "' already exists."); }
                FileDelete(destination);
            }

            try
            {
                File.Copy(source, destination, overwrite);

                if (FileExists(destination))
                {
                    FileSafeNormalAccessible(destination);
                    return true;
                }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            return false;
        }

        /// <summary>
        /// Has the same preconditions and post-processing as FileCopy; the destination is removed
        /// first because this File.Move call has no overwrite argument.
        /// </summary>
        public static bool FileMove(string source, string destination, bool overwrite = false)
        {
            if (!FileExists(source)) { throw new System.IO.FileNotFoundException("The source file '" + source + "' does not exist."); }
            if (FileExists(destination))
            {
                if (!overwrite) { throw new System.InvalidOperationException("The destination file '" + destination + "' already exists."); }
                FileDelete(destination);
            }

            try
            {
                File.Move(source, destination);

                if (FileExists(destination))
                {
                    FileSafeNormalAccessible(destination);
                    return true;
                }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            return false;
        }

        public static bool FileExists(string fileFullName)
        {
            if (string.IsNullOrEmpty(fileFullName)) { return false; }
            return File.Exists(fileFullName);
        }

        /// <summary>
        /// FileInfo caches its state, so Refresh is needed to see changes made since the object was
        /// created; any error reads as not existing.
        /// </summary>
        public static bool FileExists(System.IO.FileInfo file)
        {
            if (file == null) { return false; }
            try   {  file.Refresh();  }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }
            try { return file.Exists;  }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }
            return false;
        }

        public static bool FileExistsAndNotEmpty(string fileFullName, long minExpectedLength = 1)
        {
            if (!FileExists(fileFullName)) { return false; }
            return FileExistsAndNotEmpty(new FileInfo(fileFullName), minExpectedLength);
        }

        /// <summary>
        /// minExpectedLength is a byte count, and 0 or a negative value is treated as 1, so an
        /// empty file does not pass.
        /// </summary>
        public static bool FileExistsAndNotEmpty(FileInfo file, long minExpectedLength = 1)
        {
            try
            {
                if (!FileExists(file)) { return false; }
                if (minExpectedLength <= 0) { minExpectedLength = 1; }
                return file.Length >= minExpectedLength;
            }
            catch (Exception ex) { _logger.Error(ex); }
            return false;
        }

        /// <summary>
        /// A missing file counts as deleted. Attributes are reset and the current user is granted
        /// FullControl before the delete. The result comes from checking existence again, so a
        /// failed delete returns false instead of throwing.
        /// </summary>
        public static bool FileDelete(string fileFullName)
        {
            if (!FileExists(fileFullName)) { return true; }

            try
            {
                if (FileExists(fileFullName))
                {
                    FileSafeNormalAccessible(fileFullName);
                    File.Delete(fileFullName);
                }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            return !FileExists(fileFullName);
        }

        public static bool FileDelete(FileInfo file)
        {
            if (!FileExists(file)) { return true; }

            try
            {
                FileSafeNormalAccessible(file.FullName);
                file.Delete();
                // Without Refresh, file.Exists would still report the state cached before the
                // delete.
                file.Refresh();
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            return !file.Exists;
        }

        /// <summary>
        /// Returns null for a missing file; otherwise returns the version resource as
        /// FileVersionInfo reports it.
        /// </summary>
        public static FileVersionInfo FileGetVersionInfo(string fileFullName)
        {
            if (!FileExists(fileFullName)) { return null; }
            return FileVersionInfo.GetVersionInfo(fileFullName);
        }

        public static FileVersionInfo FileGetVersionInfo(FileInfo file)
        {
            if (!FileExists(file)) { return null; }
            return FileVersionInfo.GetVersionInfo(file.FullName);
        }

        /// <summary>
        /// Parsing FileVersion is left to SafeValue.Version, with null as its fallback argument.
        /// </summary>
        public static System.Version FileGetVersion(string fileFullName)
        {
            var versionInfo = FileGetVersionInfo(fileFullName);
            return versionInfo == null ? null : SafeValue.Version(versionInfo.FileVersion, null);
        }

        public static System.Version FileGetVersion(FileInfo file)
        {
            var versionInfo = FileGetVersionInfo(file.FullName);
            return versionInfo == null ? null : SafeValue.Version(versionInfo.FileVersion, null);
        }

        /// <summary>
        /// The write form does not truncate: OpenOrCreate keeps the existing bytes, so writing
        /// shorter content leaves the old tail in place. Sharing is widened to ReadWrite, so other
        /// handles can keep reading and writing.
        /// </summary>
        public static FileStream FileGetStream(string fileFullName, bool forWrite = false)
        {
            FileMode openMode = FileMode.Open;
            FileAccess fileAccess = FileAccess.Read;
            FileShare fileShare = FileShare.Read;

            if (forWrite)
            {
                openMode = FileMode.OpenOrCreate;
                fileAccess = FileAccess.ReadWrite;
                fileShare = FileShare.ReadWrite;
            }

            return FileGetStream(fileFullName, openMode, fileAccess, fileShare);
        }

        /// <summary>
        /// Returns null for an empty name instead of throwing; other problems surface as FileStream
        /// constructor exceptions. The caller owns the returned stream and must dispose it.
        /// </summary>
        public static FileStream FileGetStream(string fileFullName, FileMode openMode = FileMode.Open, FileAccess fileAccess = FileAccess.Read, FileShare fileShare = FileShare.Read)
        {
            if (string.IsNullOrEmpty(fileFullName)) { return null; }
            return new FileStream(fileFullName, openMode, fileAccess, fileShare);
        }

        /// <summary>
        /// Opens the file read-only just long enough to inspect its first bytes. If no byte order
        /// mark matches, or opening fails, Encoding.Default acts as the not-found marker and
        /// defaultEncoding is returned instead, which is null if the caller passed none.
        /// </summary>
        public static Encoding FileDetectEncoding(string fileFullName, Encoding defaultEncoding = null)
        {
            var encoding = Encoding.Default;

            try
            {
                using (var fileStream = FileGetStream(fileFullName, false))
                {
                    encoding = StreamDetectEncoding(fileStream);
                }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            if (object.Equals(encoding, Encoding.Default)) { encoding = defaultEncoding; }

            return encoding;
        }

        /// <summary>
        /// Normalizes an existing file by giving it Normal attributes and a FullControl rule for
        /// the current user. With forPendingOverwrite, an existing file is then deleted, or for a
        /// new file the parent directory is created, so a following Create-mode open starts clean.
        /// Each step logs and continues on failure.
        /// </summary>
        public static void FileSafeNormalAccessible(string fileFullName, bool forPendingOverwrite = false)
        {
            bool fileExists = false;
            try { fileExists = FileExists(fileFullName); }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            if (fileExists)
            {
                try { FileEnsureNormalAttributes(fileFullName); }
                catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

                try { FileSetAccessControl(new FileInfo(fileFullName), DefaultSecurityCurrentUser); }
                catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }
            }

            if (!forPendingOverwrite) { return; }
            try
            {
                if (fileExists) { File.Delete(fileFullName); }
                else { DirectoryCreate(System.IO.Path.GetDirectoryName(fileFullName)); }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }
        }

        /// <summary>
        /// FileAttributes.Normal is valid only on its own, so any other flag means Normal is
        /// absent. For example, ReadOnly|Archive fails the test and is replaced by Normal, which
        /// clears read-only, hidden and archive together. Returns false only when the file is
        /// missing.
        /// </summary>
        public static bool FileEnsureNormalAttributes(string path)
        {
            if (!FileExists(path)) { return false; }
            if ((File.GetAttributes(path) & FileAttributes.Normal) != FileAttributes.Normal)
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }
            return true;
        }

        public static bool FileEnsureNormalAttributes(FileInfo file)
        {
            return file != null && FileEnsureNormalAttributes(file.FullName);
        }

        public static void FileSetAccessControl(string fileFullName, SecurityIdentifier sid = null, System.Security.AccessControl.FileSystemRights access = System.Security.AccessControl.FileSystemRights.FullControl)
        {
            FileSetAccessControl(new FileInfo(fileFullName), sid, access);
        }

        /// <summary>
        /// Applies a rule without inheritance flags, since files have no children; the null-sid
        /// default and the error handling match DirectorySetAccessControl.
        /// </summary>
        public static void FileSetAccessControl(FileInfo info, SecurityIdentifier sid = null, System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl)
        {
            if (info == null) { return; }
            if (!info.Exists) { return; }

            try
            {
                if (sid == null) { sid = DefaultSecurityUsers; }

                var security = info.GetAccessControl();
                security = FileSecurity(security, ref sid, rights);
                info.SetAccessControl(security);
            }
            catch (System.InvalidOperationException) { }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }
        }

        public static FileSecurity FileSecurity(SecurityIdentifier sid = null, System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl)
        {
            return FileSecurity(null, ref sid, rights);
        }

        /// <summary>
        /// As with directories, SetAccessRule replaces any rule for the same sid and access type,
        /// and the ref sid reports the substituted Users group.
        /// </summary>
        public static FileSecurity FileSecurity(FileSecurity fileSecurity, ref SecurityIdentifier sid, System.Security.AccessControl.FileSystemRights rights = System.Security.AccessControl.FileSystemRights.FullControl)
        {
            if (fileSecurity == null) { fileSecurity = new FileSecurity(); }
            if (sid == null) { sid = DefaultSecurityUsers; }

            var rule = new System.Security.AccessControl.FileSystemAccessRule(sid, rights, System.Security.AccessControl.AccessControlType.Allow);
            fileSecurity.SetAccessRule(rule);
            return fileSecurity;
        }

        /// <summary>
        /// Inserts the local time between the base name and the extension, so "C:\logs\app.txt"
        /// with delimiter "_" becomes "C:\logs\app_&lt;timestamp&gt;.txt". The default format runs
        /// to milliseconds, so two calls within the same millisecond produce the same name.
        /// </summary>
        public static string FileAppendTimestamp(string fileFullName, string format = "yyyyMMddHHmmssfff", string delimiter = "")
        {
            return Path.Combine(Path.GetDirectoryName(fileFullName), Path.GetFileNameWithoutExtension(fileFullName) + delimiter + DateTime.Now.ToString(format) + Path.GetExtension(fileFullName));
        }

        /// <summary>
        /// Puts the timestamp first, so "C:\logs\app.txt" becomes
        /// "C:\logs\&lt;timestamp&gt;app.txt" with the default empty delimiter.
        /// </summary>
        public static string FilePrependTimestamp(string fileFullName, string format = "yyyyMMddHHmmssfff", string delimiter = "")
        {
            return Path.Combine(Path.GetDirectoryName(fileFullName), DateTime.Now.ToString(format) + delimiter + Path.GetFileName(fileFullName));
        }

        /// <summary>
        /// Asks CryptQueryObject to open the file as PKCS #7 content and return a message handle.
        /// The encoded message is then read with two CryptMsgGetParam calls: the first, with a null
        /// buffer, only reports the size in pcbData, and the second fills an array of that size.
        /// The bytes are decoded into a SignedCms. A failed native call throws Win32Exception
        /// carrying the last Win32 error, so this method does not return null.
        /// </summary>
        public static SignedCms FileGetSignedCms(string fileFullName)
        {
            var hMsg = System.IntPtr.Zero;
            var hStore = System.IntPtr.Zero;
            var hCryptProv = System.IntPtr.Zero;

            // The path is marshalled to an unmanaged UTF-16 string because the native call takes a
            // pointer to it.
            if (!WinCrypt.CryptQueryObject(
                        CertQueryObjectFile,
                        Marshal.StringToHGlobalUni(fileFullName),
                        CertQueryContentFlagsPkcs7,
                        CertQueryFormatFlagAll,
                        0,
                        out _,
                        out _,
                        out _,
                        ref hStore,
                        ref hMsg,
                        ref hCryptProv))
            {
                throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

            int pcbData = 0;

            if (!WinCrypt.CryptMsgGetParam(hMsg, CmsgEncodedMessage, 0, System.IntPtr.Zero, ref pcbData))
            {
                throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

            var encodedMessage = new byte[pcbData];

            if (!WinCrypt.CryptMsgGetParam(hMsg, CmsgEncodedMessage, 0, encodedMessage, ref pcbData))
            {
                throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

            var signedCms = new SignedCms();
            signedCms.Decode(encodedMessage);

            return signedCms;
        }

        /// <summary>
        /// Returns the certificate of the first signer that carries one; since FileGetSignedCms
        /// throws rather than returning null, a null result here means no signer had a certificate.
        /// </summary>
        public static X509Certificate2 FileGetDigitalCertificate(string fileFullName)
        {
            SignedCms signedCms = FileGetSignedCms(fileFullName);
            if (signedCms == null) { return null; }

            SignerInfoEnumerator signerInfoEnumerator = signedCms.SignerInfos.GetEnumerator();
            while (signerInfoEnumerator.MoveNext())
            {
                SignerInfo si = signerInfoEnumerator.Current;
                if (si.Certificate != null)
                {
                    return si.Certificate;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches each signer's unsigned attributes for a countersignature attribute, then
        /// searches each countersigner's signed attributes for a signing-time attribute, and
        /// returns the first value found. Null means no countersigner carried a signing time.
        /// </summary>
        public static DateTime? FileGetSigningTimestamp(string fileFullName)
        {
            SignedCms signedCms = FileGetSignedCms(fileFullName);
            if (signedCms == null) { return null; }

            SignerInfoEnumerator signerInfoEnumerator = signedCms.SignerInfos.GetEnumerator();
            while (signerInfoEnumerator.MoveNext())
            {
                SignerInfo si = signerInfoEnumerator.Current;
                CryptographicAttributeObjectEnumerator unsignedAttributesEnumerator = si.UnsignedAttributes.GetEnumerator();
                while (unsignedAttributesEnumerator.MoveNext())
                {
                    if (unsignedAttributesEnumerator.Current.Oid.Value == WinCrypt.SzOidRsaCounterSign)
                    {
                        SignerInfoEnumerator counterSignersEnumerator = si.CounterSignerInfos.GetEnumerator();
                        while (counterSignersEnumerator.MoveNext())
                        {
                            CryptographicAttributeObjectEnumerator signedAttributesEnumerator = counterSignersEnumerator.Current.SignedAttributes.GetEnumerator();
                            while (signedAttributesEnumerator.MoveNext())
                            {
                                if (signedAttributesEnumerator.Current.Oid.Value == WinCrypt.SzOidRsaSigningTime)
                                {
                                    // Only the attribute's first value is read, and the cast
                                    // expects SignedCms to have decoded it as Pkcs9SigningTime.
                                    Pkcs9SigningTime signingTime = (Pkcs9SigningTime)signedAttributesEnumerator.Current.Values[0];
                                    return signingTime.SigningTime;
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Besides rejecting the characters from FileGetInvalidNameChars, a name must contain a
        /// dot, so "README" is invalid while "README.md" passes.
        /// </summary>
        public static bool FileIsValidName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) { return false; }
            if (fileName.IndexOfAny(FileGetInvalidNameChars()) != -1) { return false; }
            if (!fileName.Contains(".")) { return false; }
            return true;
        }

        /// <summary>
        /// Merges the platform's invalid file-name and path characters without duplicates, then
        /// adds '%', '=' and '&amp;'. The list is built once and cached, and each call returns a
        /// fresh array, so callers cannot alter the cache.
        /// </summary>
        public static char[] FileGetInvalidNameChars()
        {
            if (_invalidFileNameCharacters != null) { return _invalidFileNameCharacters.ToArray(); }
            _invalidFileNameCharacters = new List<char>(Path.GetInvalidFileNameChars());
            foreach (char invalidChar in Path.GetInvalidPathChars())
            {
                if (!_invalidFileNameCharacters.Contains(invalidChar)) { _invalidFileNameCharacters.Add(invalidChar); }
            }
            _invalidFileNameCharacters.Add('%');
            _invalidFileNameCharacters.Add('=');
            _invalidFileNameCharacters.Add('&');
            return _invalidFileNameCharacters.ToArray();
        }

        /// <summary>
        /// Percent-escapes are decoded first, so "my%20file.txt" becomes "my file.txt". A name that
        /// then passes FileIsValidName is returned as is. Otherwise invalid characters are removed
        /// one at a time until none remain, so "a&lt;b&gt;=.txt" becomes "ab.txt". A name without a
        /// dot stays without one, so the result can still fail FileIsValidName.
        /// </summary>
        public static string FileCleanInvalidName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) { return fileName; }
            if (fileName.Contains("%")) { fileName = Uri.UnescapeDataString(fileName); }
            if (FileIsValidName(fileName)) { return fileName; }
            var invalidChars = FileGetInvalidNameChars();

            int lastInvalidCharIndex;
            // Searching again after each removal keeps the indices valid as the string shrinks.
            do
            {
                lastInvalidCharIndex = fileName.IndexOfAny(invalidChars);
                if (lastInvalidCharIndex >= 0) { fileName = fileName.Remove(lastInvalidCharIndex, 1); }
            }
            while (lastInvalidCharIndex >= 0);

            return fileName;
        }

        /// <summary>
        /// Unlike FileIsValidName, no dot is required, and directory separators are allowed because
        /// they are not in the invalid path set.
        /// </summary>
        public static bool PathIsValid(string path)
        {
            if (string.IsNullOrEmpty(path)) { return false; }
            if (path.IndexOfAny(PathGetInvalidChars()) != -1) { return false; }
            return true;
        }

        /// <summary>
        /// Uses the same caching and extra characters as FileGetInvalidNameChars, but starts from
        /// Path.GetInvalidPathChars only.
        /// </summary>
        public static char[] PathGetInvalidChars()
        {
            if (_invalidPathCharacters != null) { return _invalidPathCharacters.ToArray(); }
            _invalidPathCharacters = new List<char>();
            foreach (char invalidChar in Path.GetInvalidPathChars())
            {
                if (!_invalidPathCharacters.Contains(invalidChar)) { _invalidPathCharacters.Add(invalidChar); }
            }
            _invalidPathCharacters.Add('%');
            _invalidPathCharacters.Add('=');
            _invalidPathCharacters.Add('&');
            return _invalidPathCharacters.ToArray();
        }

        /// <summary>
        /// Decodes percent-escapes, then strips every invalid path character while leaving
        /// separators and drive colons in place, so "C:\my%20dir\a|b" becomes "C:\my dir\ab".
        /// </summary>
        public static string PathClean(string path)
        {
            if (string.IsNullOrEmpty(path)) { return path; }
            if (path.Contains("%")) { path = Uri.UnescapeDataString(path); }
            var invalidChars = PathGetInvalidChars();

            int lastInvalidCharIndex;
            do
            {
                lastInvalidCharIndex = path.IndexOfAny(invalidChars);
                if (lastInvalidCharIndex >= 0) { path = path.Remove(lastInvalidCharIndex, 1); }
            }
            while (lastInvalidCharIndex >= 0);

            return path;
        }

        /// <summary>
        /// Throws when the file exists and overwrite is false. Otherwise the target is deleted or
        /// its folder created, the bytes are written through a MemoryStream, and the file is
        /// normalized again afterwards. Because the preparation normally deletes an existing file,
        /// the same check inside FileWriteStream then passes.
        /// </summary>
        public static void FileWriteBytes(string fileFullName, byte[] bytes, bool overwrite = false)
        {
            if (!overwrite && FileExists(fileFullName)) { throw new System.InvalidOperationException("The file '" + fileFullName + "' already exists."); }

            FileSafeNormalAccessible(fileFullName, true);
            using (var memoryStream = new MemoryStream(bytes))
            {
                FileWriteStream(fileFullName, memoryStream, overwrite);
            }
            FileSafeNormalAccessible(fileFullName);
        }

        /// <summary>
        /// Copies from the source's current position to its end into a file opened with
        /// FileMode.Create and FileShare.None, so the file is truncated and locked during the copy;
        /// the source stream is left open.
        /// </summary>
        public static void FileWriteStream(string fileFullName, Stream stream, bool overwrite = false)
        {
            if (!overwrite && FileExists(fileFullName)) { throw new System.InvalidOperationException("The file '" + fileFullName + "' already exists."); }

            FileSafeNormalAccessible(fileFullName, true);
            using (var fileStream = FileGetStream(fileFullName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                StreamReadWrite(stream, fileStream);
            }
            FileSafeNormalAccessible(fileFullName);
        }

        /// <summary>
        /// The text is encoded by StreamWriteString, so no byte order mark is written, and a null
        /// textToSave leaves an empty file. The path that was written is returned.
        /// </summary>
        public static string FileWriteString(string fileFullName, string textToSave, Encoding encoding = null, bool overwrite = false)
        {
            if (string.IsNullOrEmpty(fileFullName)) { throw new System.ArgumentNullException("fileFullName"); }
            if (!overwrite && FileExists(fileFullName)) { throw new System.InvalidOperationException("The file '" + fileFullName + "' already exists."); }

            FileSafeNormalAccessible(fileFullName, true);
            using (var fileStream = FileGetStream(fileFullName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                StreamWriteString(fileStream, textToSave, encoding);
            }
            FileSafeNormalAccessible(fileFullName);
            return fileFullName;
        }

        /// <summary>
        /// Reads the whole file into memory without the existence checks or attribute handling used
        /// by the write helpers.
        /// </summary>
        public static byte[] FileReadBytes(string fileFullName)
        {
            return File.ReadAllBytes(fileFullName);
        }

        /// <summary>
        /// Defaults to UTF-8, though File.ReadAllText still honors a byte order mark if one is
        /// present. With normalizeLineEndings, "a\rb\r\nc" becomes a, b and c separated by
        /// Environment.NewLine.
        /// </summary>
        public static string FileReadAllText(string fileFullName, Encoding encoding = null, bool normalizeLineEndings = false)
        {
            if (encoding == null) { encoding = DefaultEncoding; }
            string text = File.ReadAllText(fileFullName, encoding);
            if (normalizeLineEndings) { text = _newLineRegex.Replace(text, Environment.NewLine); }
            return text;
        }

        /// <summary>
        /// The normalized path splits on Environment.NewLine and keeps a trailing empty element, so
        /// text ending in a line break gives one more entry than File.ReadAllLines would: "a\nb\n"
        /// yields "a", "b" and "". An empty file gives an empty array.
        /// </summary>
        public static string[] FileReadAllLines(string fileFullName, Encoding encoding = null, bool normalizeLineEndings = false)
        {
            if (encoding == null) { encoding = DefaultEncoding; }
            if (!normalizeLineEndings) { return File.ReadAllLines(fileFullName, encoding); }
            var text = FileReadAllText(fileFullName, encoding, true);
            return !string.IsNullOrEmpty(text) ? text.Split(new[] { Environment.NewLine }, StringSplitOptions.None) : new string[0];
        }

        /// <summary>
        /// Reads up to four bytes and compares them with the preamble of each encoding the platform
        /// registers, taking the first match in Encoding.GetEncodings order, so that order decides
        /// between overlapping preambles. The stream position is restored afterwards. Null or
        /// non-seekable streams, and streams without a matching BOM, keep Encoding.Default as the
        /// not-found marker, which is replaced by defaultEncoding when one is given.
        /// </summary>
        public static Encoding StreamDetectEncoding(Stream stream, Encoding defaultEncoding = null)
        {
            var encoding = Encoding.Default;

            try
            {
                if (stream != null && stream.CanSeek)
                {
                    var position = stream.Position;
                    var bom = new byte[4];
                    // Read may return fewer than four bytes, and for a short stream the rest of
                    // the array stays zero.
                    stream.Read(bom, 0, 4);

                    // Analyze the BOM
                    foreach (var encodingInfo in Encoding.GetEncodings())
                    {
                        var encodingCurrent = encodingInfo.GetEncoding();
                        var preamble = encodingCurrent.GetPreamble();
                        if (preamble.Length > 0)
                        {
                            var preambleEquals = false;
                            for (int i = 0; i < preamble.Length; i++)
                            {
                                // The loop breaks at the first differing byte, so preambleEquals
                                // stays true only if every preamble byte matched.
                                preambleEquals = bom[i] == preamble[i];
                                if (!preambleEquals) { break; }
                            }

                            if (preambleEquals)
                            {
                                encoding = encodingCurrent;
                                break;
                            }
                        }
                    }

                    // Restoring the position leaves the stream where the caller had it, with the
                    // BOM still unread.
                    stream.Position = position;
                }
            }
            catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }

            if (object.Equals(encoding, Encoding.Default) && defaultEncoding != null)
            {
                encoding = defaultEncoding;
            }

            return encoding;
        }

        /// <summary>
        /// The returned reader owns the opened FileStream and closes it when disposed.
        /// </summary>
        public static StreamReader StreamReaderOpenWithDetectedEncoding(string fileFullName, FileMode openMode = FileMode.Open, FileAccess fileAccess = FileAccess.Read, FileShare fileShare = FileShare.Read, Encoding defaultEncoding = null)
        {
            return StreamReaderOpenWithDetectedEncoding(FileGetStream(fileFullName, openMode, fileAccess, fileShare), defaultEncoding);
        }

        /// <summary>
        /// Detection restores the position, so the StreamReader still sees the BOM; the detected
        /// encoding, or the default, becomes the reader's encoding.
        /// </summary>
        public static StreamReader StreamReaderOpenWithDetectedEncoding(Stream stream, Encoding defaultEncoding = null)
        {
            Encoding encoding = StreamDetectEncoding(stream, defaultEncoding);
            return new StreamReader(stream, encoding);
        }

        /// <summary>
        /// With closeStream, a StreamReader reads the rest and then closes the stream; here
        /// encoding is the fallback when no BOM is found, and Encoding.Default is used when
        /// encoding is null. Otherwise the BOM is detected and skipped, and the detected encoding
        /// overrides the caller's; without a BOM, the caller's encoding or UTF-8 decodes the
        /// remaining bytes. An empty remainder gives null on this path, and the stream stays open.
        /// </summary>
        public static string StreamReadString(Stream stream, Encoding encoding = null, bool resetPosition = false, long resetPositionIndex = 0, bool closeStream = false)
        {
            if (stream == null) { return null; }

            if (resetPosition)
            {
                stream.Position = resetPositionIndex;
            }

            if (closeStream)
            {
                using (var streamReader = StreamReaderOpenWithDetectedEncoding(stream, encoding))
                {
                    return streamReader.ReadToEnd();
                }
            }

            var encodingFound = StreamDetectEncoding(stream);
            if (!object.Equals(encodingFound, Encoding.Default))
            {
                // Detection left the position just before the BOM, so seeking forward by the
                // preamble length keeps it out of the decoded text; a UTF-8 BOM, for example, is
                // skipped as three bytes.
                try { if (stream.CanSeek) { stream.Seek(encodingFound.GetPreamble().Length, SeekOrigin.Current); } }
                catch (Exception ex) { TelemetryApi.Instance.SendException(ex); _logger.Error(ex, "An error occurred."); }
                encoding = encodingFound;
            }
            else
            {
                if (encoding == null)
                {
                    encoding = DefaultEncoding;
                }
            }

            byte[] bytes = StreamReadBytes(stream);
            if (bytes == null || bytes.Length == 0) { return null; }
            return encoding.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads one byte per call until Read returns 0 and collects the bytes in a list. It starts
        /// at the current position unless resetPosition moves it first, and it closes the stream
        /// only when asked.
        /// </summary>
        public static byte[] StreamReadBytes(Stream stream, bool resetPosition = false, long resetPositionIndex = 0, bool closeStream = false)
        {
            var buffer = new byte[1];
            var bytes = new List<byte>();

            if (resetPosition)
            {
                stream.Position = resetPositionIndex;
            }

            while (stream.Read(buffer, 0, 1) > 0)
            {
                bytes.Add(buffer[0]);
            }

            if (closeStream) { stream.Close(); }
            return bytes.ToArray();
        }

        public static void StreamReadWrite(Stream readStream, Stream writeStream, bool closeStreams = false)
        {
            StreamReadWrite(readStream, writeStream, out _, closeStreams);
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0 and adds up the bytes written. A
        /// 10000-byte file source, for example, may be read as 4096, 4096 and 1808 bytes, giving a
        /// contentLength of 10000. Neither stream is rewound or flushed, and both are closed only
        /// with closeStreams.
        /// </summary>
        public static void StreamReadWrite(Stream readStream, Stream writeStream, out long contentLength, bool closeStreams = false)
        {
            contentLength = 0;
            var buffer = new Byte[4096];

            int bytesReceived = readStream.Read(buffer, 0, 4096);
            while (bytesReceived > 0)
            {
                writeStream.Write(buffer, 0, bytesReceived);
                contentLength += bytesReceived;
                bytesReceived = readStream.Read(buffer, 0, 4096);
            }

            if (!closeStreams) { return; }
            readStream.Close();
            writeStream.Close();
        }

        /// <summary>
        /// A null stream or null text writes nothing. Encoding.GetBytes does not include the
        /// preamble, so no byte order mark is written, and StreamDetectEncoding on such output
        /// falls back to its default.
        /// </summary>
        public static void StreamWriteString(Stream stream, string s, Encoding encoding = null)
        {
            if (stream == null) { return; }
            if (s == null) { return; }
            if (encoding == null) { encoding = DefaultEncoding; }
            var bytes = encoding.GetBytes(s);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
