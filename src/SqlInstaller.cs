/*
 * Removes the RalteVia add-in's SSMS registrations and can also list SQL Server and SSMS install
 * roots. Uninstall deletes the .AddIn files for SSMS 11.0 and 12.0, and then RemoveRegistry clears
 * RalteVia.Connect keys version by version. GetSQLServerPaths calls GetSqlServerPaths twice, once
 * for SQL Server roots and once for standalone SSMS roots. That helper reads each root directory
 * through GetSetupValue and, for SQL Server roots, can delete a nested Tools\binn folder through
 * RemoveImproperFolderIfExists. Each path is recomputed from the registry or file system on every
 * call, and nothing is cached between calls.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;

namespace SSMSAddin.Uninstaller
{
    /// <summary>
    /// Removes add-in registrations for SQL Server Management Studio: the .AddIn files for 11.0 and
    /// 12.0 under CommonApplicationData, and the RalteVia.Connect keys under every numeric version.
    /// </summary>
    public class SqlInstaller
    {
        /// <summary>
        /// Appended to a SQL Server root, this gives the extension folder that
        /// DeleteAddinFilesManually removes for versions 130 and 140. GetSqlServerPaths also uses
        /// it as a marker path below a ManagementStudio folder.
        /// </summary>
        public String RelativeDestinationPathPre2018 { get { return @"Tools\Binn\ManagementStudio\Extensions\RalteVia"; } }
        /// <summary>
        /// Appended to a standalone SSMS root, this gives the same layout as the SSMS 18 extension
        /// folder that DeleteAddinFilesManually removes.
        /// </summary>
        public String RelativeDestinationPathPost2018 { get { return @"Extensions\RalteVia"; } }
        private const string ralteViaRegistryPath = @"SOFTWARE\RalteVia\RalteVia";
        private string RalteViaStateItemPrefix = "RalteViaFile_";
        #region Fields
        #endregion

        #region public Methods

        /// <summary>
        /// Deletes each .AddIn file only if it exists, and then clears the registry links. When
        /// CommonApplicationData is C:\ProgramData, these are the same files that
        /// DeleteAddinFilesManually deletes. The existence checks mean that whichever method runs
        /// second finds nothing and does not throw.
        /// </summary>
        public void Uninstall()
        {
            if (File.Exists(AddInConfigFilePath2012))
            {
                File.Delete(AddInConfigFilePath2012);
            }
            if (File.Exists(AddInConfigFilePath2014))
            {
                File.Delete(AddInConfigFilePath2014);

            }
            RemoveRegistry();
        }
        #endregion
        #region Helper methods        

        /// <summary>
        /// Resolved on each access from CommonApplicationData, so it follows that machine's folder
        /// setting rather than a fixed drive.
        /// </summary>
        private string SqlServerAddinsPath2012
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\SQL Server Management Studio\11.0\Addins");
            }
        }
        private string SqlServerAddinsPath2014
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\SQL Server Management Studio\12.0\Addins");
            }
        }
        private string AddInConfigFilePath2012
        {
            get
            {
                return Path.Combine(SqlServerAddinsPath2012, "RalteVia.AddIn");
            }
        }
        private string AddInConfigFilePath2014
        {
            get
            {
                return Path.Combine(SqlServerAddinsPath2014, "RalteVia.AddIn");
            }
        }

        /// <summary>
        /// Reads the string value name from rootPath\versionMajor in the given view of HKLM.
        /// Example: the SSMS root, 18 and SSMSInstallRoot read the key Microsoft SQL Server
        /// Management Studio\18 and return its SSMSInstallRoot text. It returns an empty string
        /// when either key is missing, when the value is absent or not a string, or when opening
        /// the version key throws.
        /// </summary>
        private string GetSetupValue(RegistryView view, string rootPath, int versionMajor, string name)
        {
            string customPath = string.Empty;

            using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {

                RegistryKey baseKey = null;
                // An error opening the root, such as denied access, leaves baseKey null, and the
                // method returns the empty string.
                try { baseKey = registryKey.OpenSubKey(rootPath); }
                catch (System.Exception) { }
                if (baseKey != null)
                {
                    try
                    {
                        string subkey = versionMajor.ToString();
                        RegistryKey subKey;
                        try
                        {
                            subKey = baseKey.OpenSubKey(subkey);
                            if (subKey != null)
                            {
                                try
                                {
                                    object value = subKey.GetValue(name);
                                    // A DWORD or binary value fails this test and is ignored.
                                    if (value is string)
                                    {
                                        customPath = (string)value;
                                    }
                                }
                                finally
                                {
                                    // Each key is closed in a finally block, so it is released
                                    // even when reading the value throws.
                                    subKey.Close();
                                }
                            }
                        }
                        catch (System.Exception) { }
                    }
                    finally
                    {
                        baseKey.Close();
                    }
                }
            }
            return customPath;
        }
        /// <summary>
        /// Clears RalteVia.Connect under both Tools\ShellSEM\Addins and Tools\Shell\Addins for every
        /// numeric version key. This covers HKLM in the 64-bit and 32-bit views, HKCU in both
        /// views, and then HKCU in the default view.
        /// </summary>
        private void RemoveRegistry()
        {

            // The 64-bit view is searched first, then the 32-bit view, which on 64-bit Windows
            // maps to WOW6432Node. On 32-bit Windows both views open the same keys.
            var enumViews = new[] { RegistryView.Registry64, RegistryView.Registry32 };

            foreach (var view in enumViews)
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {

                    RegistryKey baseKey = null;
                    var sqlServerKeyPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
                    // The root is opened read-only, and the Addins subkeys below it are opened
                    // writable on their own.
                    try { baseKey = registryKey.OpenSubKey(sqlServerKeyPath); }
                    catch (System.Exception) { }
                    if (baseKey != null)
                    {
                        try
                        {
                            foreach (var subKeyName in baseKey.GetSubKeyNames())
                            {
                                int versionInt;
                                // Only purely numeric names count as versions: 130 passes, while a
                                // name such as MSSQL13.X or Instance Names is skipped.
                                if (int.TryParse(subKeyName, out versionInt))
                                {
                                    // Example: version key 140 gives 140\Tools\ShellSEM\Addins
                                    // here and 140\Tools\Shell\Addins below, both relative to the
                                    // SQL Server root.
                                    string path = versionInt + @"\Tools\ShellSEM\Addins";
                                    var sKey = baseKey.OpenSubKey(path, true);
                                    if (sKey != null)
                                    {
                                        try
                                        {
                                            // Passing false means a missing RalteVia.Connect key is
                                            // not an error. Other failures are swallowed, so the
                                            // other hive locations are still tried.
                                            sKey.DeleteSubKeyTree("RalteVia.Connect", false);
                                        }
                                        catch
                                        {

                                        }
                                        sKey.Close();
                                    }
                                    path = versionInt + @"\Tools\Shell\Addins";
                                    sKey = baseKey.OpenSubKey(path, true);
                                    if (sKey != null)
                                    {
                                        try
                                        {
                                            sKey.DeleteSubKeyTree("RalteVia.Connect", false);
                                        }
                                        catch
                                        {

                                        }
                                        sKey.Close();
                                    }


                                }
                            }
                        }
                        catch (System.Exception) { }
                        finally
                        {
                            // The root is closed in finally even when an error ended this view's
                            // loop early; the catch above lets the next view still be searched.
                            baseKey.Close();
                        }
                    }
                }
            }
            // Repeats the same search in HKEY_CURRENT_USER for both views. This reaches only the
            // user account the process runs as.
            foreach (var view in enumViews)
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                {

                    RegistryKey baseKey = null;
                    var sqlServerKeyPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
                    try { baseKey = registryKey.OpenSubKey(sqlServerKeyPath); }
                    catch (System.Exception) { }
                    if (baseKey != null)
                    {
                        try
                        {
                            foreach (var subKeyName in baseKey.GetSubKeyNames())
                            {
                                int versionInt;
                                if (int.TryParse(subKeyName, out versionInt))
                                {
                                    string path = versionInt + @"\Tools\ShellSEM\Addins";
                                    var sKey = baseKey.OpenSubKey(path, true);
                                    if (sKey != null)
                                    {
                                        try
                                        {
                                            sKey.DeleteSubKeyTree("RalteVia.Connect", false);
                                        }
                                        catch
                                        {

                                        }
                                        sKey.Close();
                                    }
                                    path = versionInt + @"\Tools\Shell\Addins";
                                    sKey = baseKey.OpenSubKey(path, true);
                                    if (sKey != null)
                                    {
                                        try
                                        {
                                            sKey.DeleteSubKeyTree("RalteVia.Connect", false);
                                        }
                                        catch
                                        {

                                        }
                                        sKey.Close();
                                    }


                                }
                            }
                        }
                        catch (System.Exception) { }
                        finally
                        {
                            baseKey.Close();
                        }
                    }
                }
            }



            // RegistryView.Default is the process's own view, so this pass revisits one of the
            // HKCU passes above. DeleteSubKeyTree ignores missing keys, so locations already
            // cleared are passed over.
            using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
            {

                RegistryKey baseKey = null;
                var sqlServerKeyPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
                try { baseKey = registryKey.OpenSubKey(sqlServerKeyPath); }
                catch (System.Exception) { }
                if (baseKey != null)
                {
                    try
                    {
                        foreach (var subKeyName in baseKey.GetSubKeyNames())
                        {
                            int versionInt;
                            if (int.TryParse(subKeyName, out versionInt))
                            {
                                string path = versionInt + @"\Tools\ShellSEM\Addins";
                                var sKey = baseKey.OpenSubKey(path, true);
                                if (sKey != null)
                                {
                                    try
                                    {
                                        sKey.DeleteSubKeyTree("RalteVia.Connect", false);
                                    }
                                    catch
                                    {

                                    }
                                    sKey.Close();
                                }
                                path = versionInt + @"\Tools\Shell\Addins";
                                sKey = baseKey.OpenSubKey(path, true);
                                if (sKey != null)
                                {
                                    try
                                    {
                                        sKey.DeleteSubKeyTree("RalteVia.Connect", false);
                                    }
                                    catch
                                    {

                                    }
                                    sKey.Close();
                                }


                            }
                        }
                    }
                    catch (System.Exception) { }
                    finally
                    {
                        baseKey.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Returns distinct root directories for each version number that passes the criteria,
        /// across both HKLM views. When the root is not the SSMS root, it also deletes Tools\binn
        /// under any SQL Server root whose ManagementStudio folder still holds the RalteVia
        /// extension.
        /// </summary>
        private List<string> GetSqlServerPaths(string rootPath, Func<int, bool> versionNumberCriteria)
        {
            var paths = new List<string>();
            var enumViews = new[] { RegistryView.Registry64, RegistryView.Registry32 };

            // Views are scanned 64-bit first, so a root found in both views is listed once, at the
            // position where the 64-bit scan found it.
            foreach (var view in enumViews)
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {

                    RegistryKey baseKey = null;
                    try { baseKey = registryKey.OpenSubKey(rootPath); }
                    catch (System.Exception) { }
                    if (baseKey != null)
                    {
                        try
                        {
                            foreach (var subKeyName in baseKey.GetSubKeyNames())
                            {
                                int versionInt;

                                // Non-numeric subkey names are skipped before any value is read.
                                if (int.TryParse(subKeyName, out versionInt))
                                {
                                    var nameKey = "VerSpecificRootDir";
                                    // The suffix test ignores case. SSMS version keys hold their
                                    // folder in SSMSInstallRoot and SQL Server version keys in
                                    // VerSpecificRootDir.
                                    var isSSMS = rootPath.EndsWith("Microsoft SQL Server Management Studio", StringComparison.OrdinalIgnoreCase);
                                    if (isSSMS)
                                        nameKey = "SSMSInstallRoot";

                                    var rootDir = GetSetupValue(view, rootPath, versionInt, nameKey);
                                    if (!string.IsNullOrEmpty(rootDir))
                                    {
                                        // The criteria runs only after a root was found, so a
                                        // version with no root is dropped whether or not it meets
                                        // the criteria.
                                        if (versionNumberCriteria(versionInt))
                                        {
                                            if (!isSSMS)
                                            {
                                                // Example: a root of C:\SQL\140\ gives
                                                // C:\SQL\140\Tools\Binn\ManagementStudio. If
                                                // Ssms.exe is there, RemoveImproperFolderIfExists
                                                // checks for
                                                // ManagementStudio\Tools\Binn\ManagementStudio\Extensions\RalteVia.
                                                // If that exists, it deletes
                                                // ManagementStudio\Tools\binn with its contents.
                                                var ssmsPath = Path.Combine(rootDir, @"Tools", @"Binn", @"ManagementStudio");
                                                var ssmsExe = Path.Combine(ssmsPath, "Ssms.exe");
                                                if (File.Exists(ssmsExe))
                                                {
                                                    RemoveImproperFolderIfExists(ssmsPath, RelativeDestinationPathPre2018, @"Tools\binn");
                                                }
                                            }
                                            // List Contains is ordinal and case-sensitive, so the
                                            // same folder written in different letter case is kept
                                            // twice.
                                            if (!paths.Contains(rootDir))
                                            {

                                                paths.Add(rootDir);
                                            }
                                        }
                                    }


                                }
                            }
                        }
                        finally
                        {
                            // There is no catch here, so an exception while enumerating reaches
                            // the caller after the root key is closed.
                            baseKey.Close();
                        }
                    }
                }
            }
            return paths;
        }

        /// <summary>
        /// Each result pairs a folder with a flag. The flag is false for SQL Server roots with
        /// version 130 or above and true for standalone SSMS roots with version 18 or above, which
        /// use the shorter Extensions\RalteVia layout.
        /// </summary>
        public List<Tuple<string, bool>> GetSQLServerPaths()
        {
            // Example: SQL Server version keys 120, 130 and 140 that have roots keep only 130 and
            // 140. SSMS keys 17 and 18 keep only 18.
            Func<int, bool> majorVersionIsNew = (t) => t >= 130;
            Func<int, bool> majorVersionIsPost2018 = (t) => t >= 18;
            var paths = GetSqlServerPaths(@"SOFTWARE\Microsoft\Microsoft SQL Server\", majorVersionIsNew);
            // SQL Server roots are listed first, flagged false, and then SSMS roots, flagged true.
            // The two lists are not deduplicated against each other.
            var finals = paths.Select(t => new Tuple<string, bool>(t, false)).ToList();
            finals.AddRange(GetSqlServerPaths(@"SOFTWARE\Microsoft\Microsoft SQL Server Management Studio", majorVersionIsPost2018).Select(t => new Tuple<string, bool>(t, true)));
            return finals;
        }

        /// <summary>
        /// Deletes basePathName\subfolderToStartDeleting with all its contents, but only when
        /// basePathName\relativePathName exists. In the call from GetSqlServerPaths, the marker
        /// lies inside the deleted folder and goes with it. A failed delete is swallowed.
        /// </summary>
        private void RemoveImproperFolderIfExists(string basePathName, string relativePathName, string subfolderToStartDeleting)
        {
            var fullPath = Path.Combine(basePathName, relativePathName);
            if (Directory.Exists(fullPath))
            {
                var folderToDelete = Path.Combine(basePathName, subfolderToStartDeleting);
                try
                {
                    Directory.Delete(folderToDelete, true);
                }
                catch (System.Exception)
                {
                }
            }
        }

        #endregion
    }
}
