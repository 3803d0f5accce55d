/*
 * Removes the RalteVia SSMS add-in from a Windows machine in stages. Main first runs the quiet
 * uninstall command of each installed bundle registered under two fixed upgrade codes. After each
 * code, RunBundleUninstall calls UninstallManually, which uninstalls matching per-machine MSI
 * products, clears SSMS add-in links, and deletes the install folder and the RalteVia registry
 * tree. Main then deletes known add-in files and folders, cached setup folders and leftover
 * Uninstall entries directly. The list of upgrade codes is the only shared state, and Main fills
 * it before anything reads it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SSMSAddin.Uninstaller
{
    class Program
    {
        /// <summary>
        /// Upgrade codes of the RalteVia bundles. The field stays null until Main creates and fills
        /// the list, just before the loop that reads it.
        /// </summary>
        static List<string> RalteViaBundleGuids = null;
        /// <summary>
        /// Runs the stages in a fixed order: the bundle uninstallers, each with its
        /// UninstallManually pass, come first, and then files, caches and registry entries are
        /// deleted directly. Console.ReadLine keeps the console window open until Enter is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            RalteViaBundleGuids = new List<string>();
            Console.WriteLine("Detecting stale installations of SSMS Addin");
            // Each code must equal an entry in an Uninstall entry's BundleUpgradeCode list
            // exactly, braces and letter case included, because GetUninstallString matches it with
            // Contains on a string array.
            RalteViaBundleGuids.Add("{96E13AF9-8EEE-4D9E-A4D0-DFCBBEAFFFC4}");
            RalteViaBundleGuids.Add("{9AA7DD22-2CC0-4158-AD9D-F904CE2DB444}");


            // UninstallManually runs once per upgrade code, so with two codes it runs twice. The
            // second pass finds less to remove, and its missing folder and missing registry tree
            // cases are skipped without error.
            foreach (string bundleUpgradeCode in RalteViaBundleGuids)
            {
                // This call blocks until every uninstaller it starts has exited.
                // The return value is ignored.
                RunBundleUninstall(bundleUpgradeCode);
            }
            // Runs even when the bundle uninstallers succeeded. Each deletion there is preceded by
            // an existence check, so paths already removed are skipped.
            DeleteAddinFilesManually();
            RemovePackageCaches();
            RemoveRegistryEntries();
            Console.WriteLine("Uninstall Successfull");
            Console.ReadLine();
        }

        /// <summary>
        /// Deletes Uninstall entries whose DisplayName equals "RalteVia" exactly, so the match is
        /// ordinal and case-sensitive. On 64-bit Windows only the WOW6432Node copy is searched,
        /// which is where 32-bit installers register.
        /// </summary>
        private static void RemoveRegistryEntries()
        {
            Console.WriteLine("Removing Registry Entries");
            List<string> removedKeys = new List<string>();
            // On 32-bit Windows the 32-bit view of the plain Uninstall path is searched. On 64-bit
            // Windows the 64-bit view is opened and WOW6432Node is named in the path instead.
            if (!Environment.Is64BitOperatingSystem)
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // Opened writable (true) because DeleteSubKey is later called on this key.
                    using (RegistryKey subkey = key.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true))
                    {
                        if (subkey != null)
                        {
                            // GetSubKeyNames returns an array taken before the loop starts, so
                            // deleting entries inside the loop does not disturb the enumeration.
                            foreach (var subkeyName in subkey.GetSubKeyNames())
                            {

                                using (var entryKey = subkey.OpenSubKey(subkeyName))
                                {
                                    var displayNameValue = entryKey.GetValue("DisplayName");
                                    if (displayNameValue != null)
                                    {
                                        // A DisplayName stored as a non-string type, such as a
                                        // DWORD, becomes null here and fails the comparison.
                                        var displayName = displayNameValue as string;
                                        if (displayName == "RalteVia")
                                        {
                                            // DeleteSubKey, unlike DeleteSubKeyTree, removes only
                                            // a key that has no subkeys of its own.
                                            subkey.DeleteSubKey(subkeyName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey subkey = key.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", true))
                    {
                        if (subkey != null)
                        {
                            foreach (var subkeyName in subkey.GetSubKeyNames())
                            {

                                using (var entryKey = subkey.OpenSubKey(subkeyName))
                                {
                                    var displayNameValue = entryKey.GetValue("DisplayName");
                                    if (displayNameValue != null)
                                    {
                                        var displayName = displayNameValue as string;
                                        if (displayName == "RalteVia")
                                        {
                                            subkey.DeleteSubKey(subkeyName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Deletes every folder under the package cache that directly contains raltevia-setup.exe,
        /// together with all of that folder's contents. Each cache folder holds one bundle's setup.
        /// </summary>
        private static void RemovePackageCaches()
        {
            Console.WriteLine("Removing Local Package Caches");

            // If this root is missing or a folder under it can't be read, GetFiles throws. The
            // catch below swallows it, so Main still goes on to the registry cleanup.
            var rootPath = @"C:\ProgramData\Package Cache";

            // The try wraps the whole loop, so the first folder that fails to delete also ends the
            // loop and leaves the later matches in place.
            try
            {
                // The search covers every folder below the root at any depth, and the whole list
                // is collected before any folder is deleted.
                var allPossibleSetupFiles = Directory.GetFiles(rootPath, "raltevia-setup.exe", SearchOption.AllDirectories);
                foreach (var file in allPossibleSetupFiles)
                {
                    // Example: a hit at Package Cache\{id}\raltevia-setup.exe deletes the folder
                    // Package Cache\{id} with everything in it, not only the exe.
                    var parentDir = new FileInfo(file).Directory.FullName;
                    Directory.Delete(parentDir, true);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Deletes fixed add-in locations for several SSMS generations: the .AddIn files for 11.0
        /// and 12.0, the extension folders under SQL Server 130 and 140 and under SSMS 18, and a
        /// separate tool folder. All paths are absolute on drive C. One try covers every step, so
        /// an exception ends the method and skips the remaining paths.
        /// </summary>
        private static void DeleteAddinFilesManually()
        {
            Console.WriteLine("Deleting Directories");
            try
            {

                // Each path is deleted only if it exists: File.Delete throws when the Addins folder
                // is missing, and Directory.Delete when the folder is. A machine usually has only
                // some of these SSMS versions.
                var addinFile2012 = Path.Combine(@"C:\ProgramData\Microsoft\SQL Server Management Studio\11.0\Addins", "RalteVia.AddIn");
                if (File.Exists(addinFile2012)) File.Delete(addinFile2012);
                var addinFile2014 = Path.Combine(@"C:\ProgramData\Microsoft\SQL Server Management Studio\12.0\Addins", "RalteVia.AddIn");
                if (File.Exists(addinFile2014)) File.Delete(addinFile2014);
                // The folders are deleted with their contents.
                var extensionFolder130 = @"C:\Program Files (x86)\Microsoft SQL Server\130\Tools\Binn\ManagementStudio\Extensions\RalteVia";
                if (Directory.Exists(extensionFolder130)) Directory.Delete(extensionFolder130, true);
                var extensionFolder140 = @"C:\Program Files (x86)\Microsoft SQL Server\140\Tools\Binn\ManagementStudio\Extensions\RalteVia";
                if (Directory.Exists(extensionFolder140)) Directory.Delete(extensionFolder140, true);
                var extensionFolder18 = @"C:\Program Files (x86)\Microsoft SQL Server Management Studio 18\Extensions\RalteVia";
                if (Directory.Exists(extensionFolder18)) Directory.Delete(extensionFolder18, true);
                var toolFolder = @"C:\Program Files (x86)\SQL Treeo";
                if (Directory.Exists(toolFolder)) Directory.Delete(toolFolder, true);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Runs every quiet uninstall command registered for this bundle upgrade code, one after
        /// another, and then calls UninstallManually. It returns true only when every command was
        /// started and waited on. It returns false when no command is registered or an exception
        /// occurs. UninstallManually runs on each of these paths.
        /// </summary>
        private static bool RunBundleUninstall(string bundleUpgradeCode)
        {
            Console.WriteLine("Uninstalling GUID - {0}",bundleUpgradeCode);
            var uninstallStrings = GetUninstallString(bundleUpgradeCode);
            // If the Uninstall key is missing, uninstallStrings is null and the foreach throws. The
            // catch below then still runs UninstallManually.
            if (uninstallStrings != null && uninstallStrings.Count == 0)
            {
                UninstallManually();
                return false;
            }
            try
            {
                foreach (var uninstallStr in uninstallStrings)
                {

                    // Example: a registered value of "C:\cache\setup.exe" /uninstall /quiet
                    // becomes the arguments /c ""C:\cache\setup.exe" /uninstall /quiet". cmd.exe
                    // runs that command line and exits when it finishes.
                    var psi = new ProcessStartInfo("cmd.exe", string.Format("/c \"{0}\"", uninstallStr));
                    psi.WindowStyle = ProcessWindowStyle.Hidden;

                    // Start the new process
                    Process proc = Process.Start(psi);
                    // Wait until the uninstaller has finished
                    proc.WaitForExit();
                    // A command that fails to start jumps to the catch, so any later commands for
                    // this code are not run.
                    proc.Dispose();
                }
                UninstallManually();
                return true;
            }
            catch (Exception)
            {
                UninstallManually();
                return false;
            }
        }

        /// <summary>
        /// Collects the QuietUninstallString of every Uninstall entry whose BundleUpgradeCode list
        /// contains the given code. It returns null only when the Uninstall key itself is missing.
        /// It returns an empty list when no entry matches or no match has a quiet string. Matches
        /// are not deduplicated, so two matching entries give two commands.
        /// </summary>
        private static List<string> GetUninstallString(string bundleUpgradeCode)
        {
            List<string> uninstallStrings = new List<string>();
            if (!Environment.Is64BitOperatingSystem)
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey subkey = key.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                    {
                        if (subkey == null)
                            return null;
                        foreach (var subkeyName in subkey.GetSubKeyNames())
                        {

                            using (var entryKey = subkey.OpenSubKey(subkeyName))
                            {
                                var value = entryKey.GetValue("BundleUpgradeCode");
                                if (value != null)
                                {
                                    // A multi-string registry value comes back as string[]. A
                                    // BundleUpgradeCode stored as a plain string fails this cast,
                                    // and that entry is skipped.
                                    var bundleUpgradeCodes = value as string[];
                                    if (bundleUpgradeCodes != null)
                                    {
                                        // Array Contains uses ordinal equality, so a code that
                                        // differs only in letter case or lacks its braces does not
                                        // match.
                                        if (bundleUpgradeCodes.Contains(bundleUpgradeCode))
                                        {
                                            // A matching entry that has only a plain
                                            // UninstallString contributes nothing here.
                                            value = entryKey.GetValue("QuietUninstallString");
                                            if (value != null)
                                            {
                                                uninstallStrings.Add(value.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // The 64-bit view plus the explicit WOW6432Node segment reaches the Uninstall
                    // entries that 32-bit installers write on 64-bit Windows.
                    using (RegistryKey subkey = key.OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                    {
                        if (subkey == null)
                            return null;

                        foreach (var subkeyName in subkey.GetSubKeyNames())
                        {

                            using (var entryKey = subkey.OpenSubKey(subkeyName))
                            {
                                var value = entryKey.GetValue("BundleUpgradeCode");
                                if (value != null)
                                {
                                    var bundleUpgradeCodes = value as string[];
                                    if (bundleUpgradeCodes != null)
                                    {
                                        if (bundleUpgradeCodes.Contains(bundleUpgradeCode))
                                        {
                                            value = entryKey.GetValue("QuietUninstallString");
                                            if (value != null)
                                            {
                                                uninstallStrings.Add(value.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return uninstallStrings;
        }



        /// <summary>
        /// Fallback that finds per-machine MSI products (SID S-1-5-18) whose DisplayName contains
        /// "RalteVia" and runs their uninstall strings through msiexec. It then clears add-in links.
        /// In finally it deletes the install folder and the RalteVia registry tree. All errors are
        /// swallowed.
        /// </summary>
        public static void UninstallManually()
        {
            try
            {

                try
                {
                    string appToFind = "RalteVia";
                    List<string> uninstallStrings = new List<string>();


                    if (Environment.Is64BitOperatingSystem)
                    {
                        using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            string productsKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
                            RegistryKey productsKey = localKey.OpenSubKey(productsKeyPath);
                            // If the Products key is absent, productsKey is null and this call
                            // throws. The outer catch then skips both the MSI uninstall and the
                            // links cleanup, and only the finally block runs.
                            string[] productIds = productsKey.GetSubKeyNames();
                            foreach (var productId in productIds)
                            {
                                // Each product code has its own subkey, and InstallProperties
                                // holds its DisplayName and uninstall commands. Products without
                                // that subkey are skipped.
                                RegistryKey productKey = productsKey.OpenSubKey(productId + @"\InstallProperties");
                                if (productKey != null)
                                {
                                    string displayName = (string)productKey.GetValue("DisplayName");
                                    if (displayName != null)
                                    {
                                        // This Contains is ordinal and case-sensitive. Any name
                                        // with RalteVia inside it matches, such as "RalteVia
                                        // Tools", but "raltevia" does not.
                                        if (displayName.Contains(appToFind))
                                        {

                                            string uninstallString = (string)productKey.GetValue("QuietUninstallString");
                                            // A product with neither value adds null, and the
                                            // ToLower call below then throws inside its own try
                                            // block. The plain UninstallString opens maintenance
                                            // mode with /I or asks first with /X, so it becomes a
                                            // quiet /X uninstall.
                                            if (uninstallString == null) uninstallString = ((string)productKey.GetValue("UninstallString"))?.Replace("/I", "/X").Replace("/X", "/qn /X");
                                            uninstallStrings.Add(uninstallString);
                                        }
                                    }
                                    productKey.Close();
                                }
                            }
                            productsKey.Close();
                        }
                    }
                    else
                    {
                        using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            string productsKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
                            RegistryKey productsKey = localKey.OpenSubKey(productsKeyPath);
                            string[] productIds = productsKey.GetSubKeyNames();
                            foreach (var productId in productIds)
                            {
                                RegistryKey productKey = productsKey.OpenSubKey(productId + @"\InstallProperties");
                                if (productKey != null)
                                {
                                    string displayName = (string)productKey.GetValue("DisplayName");
                                    if (displayName != null)
                                    {
                                        if (displayName.Contains(appToFind))
                                        {

                                            string uninstallString = (string)productKey.GetValue("QuietUninstallString");
                                            // Same fallback as in the 64-bit branch. Replace is
                                            // case-sensitive: an /I is rewritten to /X and then
                                            // gains /qn, an original /X gains /qn as well, and a
                                            // lowercase /i or /x is left as it is.
                                            if (uninstallString == null) uninstallString = ((string)productKey.GetValue("UninstallString"))?.Replace("/I", "/X").Replace("/X", "/qn /X");
                                            uninstallStrings.Add(uninstallString);
                                        }
                                    }
                                    productKey.Close();
                                }
                            }
                            productsKey.Close();
                        }
                    }


                    if (uninstallStrings.Count > 0)
                    {
                        foreach (var uninstallString in uninstallStrings)
                        {
                            // Each product has its own try, so one failing command does not stop
                            // the others.
                            try
                            {
                                Process uninstallProcess = new Process();
                                uninstallProcess.StartInfo.FileName = "msiexec";
                                uninstallProcess.StartInfo.WorkingDirectory = Path.GetTempPath();

                                // Example: an UninstallString of MsiExec.exe /I{P} has already
                                // become MsiExec.exe /qn /X{P}. Here it is lowercased to
                                // msiexec.exe /qn /x{p}, the msiexec.exe text is removed and the
                                // leading space trimmed, leaving /qn /x{p} as the arguments.
                                uninstallProcess.StartInfo.Arguments = uninstallString.ToLower().Replace("msiexec.exe", "").TrimStart();
                                // The runas verb asks Windows to start msiexec elevated. It takes
                                // effect only when the process is started through the shell.
                                uninstallProcess.StartInfo.Verb = "runas";
                                uninstallProcess.Start();
                                // Waits at most 60000 ms, one minute, per product. After that the
                                // loop moves on even if msiexec is still running, because Dispose
                                // does not end the process.
                                uninstallProcess.WaitForExit(60000);
                                uninstallProcess.Dispose();
                            }
                            catch
                            {

                            }
                        }
                    }
                    #region Links Cleanup
                    try
                    {
                        // SqlInstaller.Uninstall deletes the .AddIn files for SSMS 11.0 and 12.0
                        // and the RalteVia.Connect add-in keys. Its own try keeps a failure there
                        // apart from the MSI step.
                        SqlInstaller si = new SqlInstaller();
                        si.Uninstall();
                    }
                    catch
                    {

                    }
                    #endregion
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // This block runs whether or not the MSI step failed, so the install folder and
                // registry tree are removed even when no product was found.
                try
                {
                    #region Remove installation folder
                    // OpenRalteViaRegistry uses the 32-bit view, plus an explicit WOW6432Node path
                    // on 64-bit Windows.
                    using (RegistryKey ralteViaRegistry = OpenRalteViaRegistry())
                    {
                        if (ralteViaRegistry != null)
                        {
                            // The folder must be deleted before the registry tree below, because
                            // its location is read from that tree; reversing the two would lose
                            // the path.
                            var path = GetInstallPath(ralteViaRegistry);
                            // A missing InstallPath value gives null, and Directory.Exists returns
                            // false for null, so nothing is deleted in that case.
                            if (Directory.Exists(path))
                                Directory.Delete(path, true);
                        }
                    }
                    #endregion
                    #region Remove registry if any
                    // Opened writable in the 32-bit view. On 64-bit Windows the explicit
                    // WOW6432Node segment points at the same 32-bit SOFTWARE branch that
                    // OpenRalteViaRegistry reads from.
                    var softwareKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node\" : @"SOFTWARE\", true);
                    // With throwOnMissingSubKey set to false, an absent tree is ignored. If
                    // softwareKey is null, this line throws and the catch swallows it.
                    softwareKey.DeleteSubKeyTree("RalteVia", false);
                    softwareKey.Close();
                    #endregion
                }
                catch
                {

                }
            }


        }
        /// <summary>
        /// Opens the RalteVia\RalteVia key read-only under the 32-bit SOFTWARE branch and returns
        /// null when it is absent. The caller disposes the returned key.
        /// </summary>
        private static RegistryKey OpenRalteViaRegistry()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node\RalteVia\RalteVia" : @"SOFTWARE\RalteVia\RalteVia");
        }
        /// <summary>
        /// Returns the InstallPath value, or null when it is absent. A value stored as a non-string
        /// type makes the cast throw, and the caller's catch absorbs that.
        /// </summary>
        private static string GetInstallPath(RegistryKey ralteViaRegistry)
        {
            return (string)ralteViaRegistry.GetValue("InstallPath");
        }
    }
}
