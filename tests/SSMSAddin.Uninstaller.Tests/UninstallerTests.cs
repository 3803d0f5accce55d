/*
 * Runs the uninstaller against a fake machine and asserts what is left afterwards. Each test lays
 * down registry keys and files under a throwaway root. It then invokes either the program's entry
 * point or a SqlInstaller method. The static constructor runs once per process: it redirects the
 * Mono registry to a temporary folder and puts stubs ahead of PATH. Each instance then wipes
 * HKLM\SOFTWARE, recreates the package cache and makes its root the current directory. Dispose
 * leaves that root and deletes it.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using Xunit;

// The registry, the current directory and PATH belong to the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSMSAddin.Uninstaller.Tests
{
    /// <summary>
    /// Each test seeds its own HKLM (a temporary MONO_REGISTRY_PATH) and a temporary folder that
    /// stands for drive C:, with stubs/ first on PATH, and runs the program as it runs itself.
    /// </summary>
    public class UninstallerTests : IDisposable
    {
        /// <summary>
        /// Uninstall entries are seeded here, and the program matches them by DisplayName or
        /// BundleUpgradeCode.
        /// </summary>
        const string UninstallPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Each seeded MSI product lives at ProductsPath\&lt;name&gt;\InstallProperties.
        /// </summary>
        const string ProductsPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        /// <summary>
        /// The trailing backslash lets version keys be appended directly, e.g. SqlServerPath +
        /// "130".
        /// </summary>
        const string SqlServerPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
        const string BundleUpgradeCode = "{96E13AF9-8EEE-4D9E-A4D0-DFCBBEAFFFC4}";
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own random root under
        /// the temp folder.
        /// </summary>
        readonly string drive = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// A single newline answers the program's wait for Enter. A second RunMain in the same test
        /// reads at end of input instead, so it does not block.
        /// </summary>
        readonly StringReader input = new StringReader(Environment.NewLine);

        static UninstallerTests()
        {
            // All tests share this one registry folder. Isolation comes only from the instance
            // constructor deleting SOFTWARE.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // Climbs five folders up from the test binaries, so it depends on how deep the build
            // output sits.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            // Prepending makes any command named in a seeded uninstall string resolve in stubs
            // first.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public UninstallerTests()
        {
            // Passing false means no exception when SOFTWARE does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            // Under Mono the Windows path is not rooted, so Combine appends it to the root as a
            // single folder name.
            Directory.CreateDirectory(Path.Combine(drive, @"C:\ProgramData\Package Cache"));
            // The program's C:\ paths are relative under Mono, so they resolve inside this root.
            Directory.SetCurrentDirectory(drive);
        }

        public void Dispose()
        {
            // Moves out of the root first so the process is not left inside a folder that is about
            // to be removed.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(drive, true);
        }

        string RunMain()
        {
            // Console output is never restored, so it stays redirected to the last writer.
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(input);
            // Calls the entry point by reflection with an empty argument array, the same way the
            // program is started.
            typeof(SqlInstaller).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            return output.ToString();
        }

        /// <summary>
        /// namesAndValues alternates name and value: index i is a name and i+1 is its value. A
        /// string[] value is stored as a multi-string, which the bundle test relies on.
        /// </summary>
        static void Seed(RegistryKey hive, string path, params object[] namesAndValues)
        {
            using (var key = hive.CreateSubKey(path))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
            }
        }

        /// <summary>
        /// Creates any missing parent folders, then writes an empty file, replacing one that
        /// exists.
        /// </summary>
        static void Touch(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "");
        }

        #region Program

        [Fact]
        public void MainPrintsEachStepAndEndsAfterEnter()
        {
            // RemoveEmptyEntries drops blank lines, so only the printed step lines are compared.
            var lines = RunMain().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // The registry is empty in this test, yet both GUID lines still appear.
            Assert.Equal(new[] { "Detecting stale installations of SSMS Addin",
                "Uninstalling GUID - " + BundleUpgradeCode, "Uninstalling GUID - {9AA7DD22-2CC0-4158-AD9D-F904CE2DB444}",
                "Deleting Directories", "Removing Local Package Caches", "Removing Registry Entries", "Uninstall Successfull" }, lines);
            // -1 shows the program consumed the newline.
            Assert.Equal(-1, input.Peek());
        }

        [Fact]
        public void LeftoverAddinFilesAndExtensionFoldersAreDeleted()
        {
            var files = new[] { @"C:\ProgramData\Microsoft\SQL Server Management Studio\11.0\Addins", @"C:\ProgramData\Microsoft\SQL Server Management Studio\12.0\Addins" }
                .Select(folder => Path.Combine(folder, "RalteVia.AddIn")).ToArray();
            var folders = new[] { @"C:\Program Files (x86)\Microsoft SQL Server\130\Tools\Binn\ManagementStudio\Extensions\RalteVia",
                @"C:\Program Files (x86)\Microsoft SQL Server\140\Tools\Binn\ManagementStudio\Extensions\RalteVia",
                @"C:\Program Files (x86)\Microsoft SQL Server Management Studio 18\Extensions\RalteVia", @"C:\Program Files (x86)\SQL Treeo" };
            Array.ForEach(files, Touch);
            Array.ForEach(folders, folder => Directory.CreateDirectory(folder));

            RunMain();

            Assert.DoesNotContain(files, File.Exists);
            Assert.DoesNotContain(folders, Directory.Exists);

            // A missing folder or one with files in it no longer stops the deletes after it.
            Touch(files[1]);
            Touch(Path.Combine(folders[1], "RalteVia.dll"));
            Directory.CreateDirectory(folders[2]);
            Touch(Path.Combine(folders[3], "RalteVia.exe"));

            RunMain();

            Assert.DoesNotContain(files, File.Exists);
            Assert.DoesNotContain(folders, Directory.Exists);
        }

        [Fact]
        public void PackageCacheFoldersHoldingTheSetupAreDeletedAtAnyDepth()
        {
            // A relative path, so it lands in the cache folder the constructor made under the
            // root.
            var cache = @"C:\ProgramData\Package Cache";
            Touch(Path.Combine(cache, "{A}", "raltevia-setup.exe"));
            Touch(Path.Combine(cache, "nested", "{B}", "raltevia-setup.exe"));
            Touch(Path.Combine(cache, "nested", "{B}", "payload.msi"));
            Touch(Path.Combine(cache, "{C}", "other-setup.exe"));

            RunMain();

            // Only folders that directly hold raltevia-setup.exe go: {A}, and nested/{B} along
            // with its payload.msi. Their parent nested and {C} remain. Ordinal order puts nested
            // before {C} because 'n' sorts below '{'.
            Assert.Equal(new[] { Path.Combine(cache, "nested"), Path.Combine(cache, "{C}") }, Directory.GetDirectories(cache, "*", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal));

            // Without a package cache the program still goes on to the registry cleanup.
            Directory.Delete(cache, true);
            // A matching entry lets the test show the registry step still ran.
            Seed(Registry.LocalMachine, UninstallPath + @"\Exact", "DisplayName", "RalteVia");

            Assert.EndsWith("Uninstall Successfull" + Environment.NewLine, RunMain());
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallPath + @"\Exact"));
        }

        [Fact]
        public void UninstallEntriesNamedExactlyAfterTheAddinAreDeleted()
        {
            // Only an exact, case-sensitive DisplayName match is deleted. Longer has extra text
            // and Lower differs in case, so both remain.
            Seed(Registry.LocalMachine, UninstallPath + @"\Exact", "DisplayName", "RalteVia");
            Seed(Registry.LocalMachine, UninstallPath + @"\Longer", "DisplayName", "RalteVia Tools");
            Seed(Registry.LocalMachine, UninstallPath + @"\Lower", "DisplayName", "raltevia");

            RunMain();

            using (var uninstall = Registry.LocalMachine.OpenSubKey(UninstallPath))
                Assert.Equal(new[] { "Longer", "Lower" }, uninstall.GetSubKeyNames().OrderBy(n => n), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void BundleUninstallRunsAndAwaitsOnlyEntriesListingTheUpgradeCode()
        {
            // Bundle lists the code as the second item of a multi-string. Its command sleeps
            // before touching a file, so finding the file shows the program waited. Other lacks
            // the code, Lower has it in lower case, and Plain stores it as a single string; none
            // of their commands run.
            Seed(Registry.LocalMachine, UninstallPath + @"\Bundle", "BundleUpgradeCode", new[] { "{00000000-0000-0000-0000-000000000000}", BundleUpgradeCode }, "QuietUninstallString", "sleep 1 && touch bundle");
            Seed(Registry.LocalMachine, UninstallPath + @"\Other", "BundleUpgradeCode", new[] { "{00000000-0000-0000-0000-000000000000}" }, "QuietUninstallString", "touch other");
            Seed(Registry.LocalMachine, UninstallPath + @"\Lower", "BundleUpgradeCode", new[] { BundleUpgradeCode.ToLower() }, "QuietUninstallString", "touch lower");
            Seed(Registry.LocalMachine, UninstallPath + @"\Plain", "BundleUpgradeCode", BundleUpgradeCode, "QuietUninstallString", "touch plain");

            RunMain();

            Assert.True(File.Exists("bundle"));
            Assert.DoesNotContain(new[] { "other", "lower", "plain" }, File.Exists);
        }

        [Fact]
        public void MsiFallbackUninstallsMatchingProductsAndRemovesTheInstallation()
        {
            // P1 has a quiet /X string and P2 only an /I string, and both are expected in the log.
            // P3's name does not match, and P4 has no uninstall string at all.
            Seed(Registry.LocalMachine, ProductsPath + @"\P1\InstallProperties", "DisplayName", "RalteVia", "QuietUninstallString", "MsiExec.exe /X{AAA} /qn", "UninstallString", "MsiExec.exe /I{AAA}");
            Seed(Registry.LocalMachine, ProductsPath + @"\P2\InstallProperties", "DisplayName", "RalteVia Helper", "UninstallString", "MsiExec.exe /I{BBB}");
            Seed(Registry.LocalMachine, ProductsPath + @"\P3\InstallProperties", "DisplayName", "Other", "UninstallString", "MsiExec.exe /X{CCC}");
            Seed(Registry.LocalMachine, ProductsPath + @"\P4\InstallProperties", "DisplayName", "RalteVia Old");
            var installPath = Path.Combine(drive, "RalteVia");
            Touch(Path.Combine(installPath, "RalteVia.dll"));
            Seed(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\RalteVia\RalteVia", "InstallPath", installPath);
            // msiexec runs in the temporary folder, where the stand-in keeps its log.
            var log = Path.Combine(Path.GetTempPath(), "msiexec.log");
            // The temp folder is shared, so a log left by an earlier run would add lines.
            File.Delete(log);

            RunMain();

            // Distinct tolerates a command logged more than once. Ordinal sort puts "/qn /x{bbb}"
            // before "/x{aaa} /qn".
            Assert.Equal(new[] { "msiexec /qn /x{bbb}", "msiexec /x{aaa} /qn" }, File.ReadAllLines(log).Distinct().OrderBy(l => l, StringComparer.Ordinal));
            File.Delete(log);
            Assert.False(Directory.Exists(installPath));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\RalteVia"));
        }

        #endregion

        #region SqlInstaller

        [Fact]
        public void UninstallRemovesAddinFilesAndConnectKeysOfEveryVersion()
        {
            // CommonApplicationData is the real machine folder, not the test root, so the finally
            // block must remove it.
            var addins = new[] { "11.0", "12.0" }.Select(version => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\SQL Server Management Studio\" + version + @"\Addins")).ToArray();
            Array.ForEach(addins, folder => Touch(Path.Combine(folder, "RalteVia.AddIn")));
            // A Commands subkey shows that the whole ShellSEM subtree is removed.
            Seed(Registry.LocalMachine, SqlServerPath + @"130\Tools\ShellSEM\Addins\RalteVia.Connect\Commands", "Name", "x");
            Seed(Registry.LocalMachine, SqlServerPath + @"130\Tools\Shell\Addins\RalteVia.Connect", "Name", "x");
            Seed(Registry.LocalMachine, SqlServerPath + @"130\Tools\Shell\Addins\Other.Connect", "Name", "x");
            // The key under Instance Names is expected to survive.
            Seed(Registry.LocalMachine, SqlServerPath + @"Instance Names\Tools\Shell\Addins\RalteVia.Connect", "Name", "x");
            // The constructor never clears HKCU, so this key is removed in finally.
            Seed(Registry.CurrentUser, SqlServerPath + @"120\Tools\Shell\Addins\RalteVia.Connect", "Name", "x");
            try
            {
                // Calls Uninstall directly, bypassing the program's console steps.
                new SqlInstaller().Uninstall();

                Assert.DoesNotContain(addins, folder => File.Exists(Path.Combine(folder, "RalteVia.AddIn")));
                Assert.Null(Registry.LocalMachine.OpenSubKey(SqlServerPath + @"130\Tools\ShellSEM\Addins\RalteVia.Connect"));
                Assert.Equal(new[] { "Other.Connect" }, Registry.LocalMachine.OpenSubKey(SqlServerPath + @"130\Tools\Shell\Addins").GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(SqlServerPath + @"Instance Names\Tools\Shell\Addins\RalteVia.Connect"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(SqlServerPath + @"120\Tools\Shell\Addins\RalteVia.Connect"));
            }
            finally
            {
                Array.ForEach(addins, folder => Directory.Delete(folder, true));
                Registry.CurrentUser.DeleteSubKeyTree(SqlServerPath + "120");
            }
        }

        [Fact]
        public void InstallRootsAreFlaggedByLayoutAndAMisplacedBinnIsDeleted()
        {
            var sql130 = Path.Combine(drive, "sql130");
            var sql150 = Path.Combine(drive, "sql150");
            var ssms18 = Path.Combine(drive, "ssms18");
            // 130 and 150 get a ManagementStudio layout on disk below, but 120's folder is never
            // created.
            Seed(Registry.LocalMachine, SqlServerPath + "130", "VerSpecificRootDir", sql130);
            Seed(Registry.LocalMachine, SqlServerPath + "150", "VerSpecificRootDir", sql150);
            Seed(Registry.LocalMachine, SqlServerPath + "120", "VerSpecificRootDir", Path.Combine(drive, "sql120"));
            // SSMSInstallRoot under a SQL Server version key is not expected among the results.
            Seed(Registry.LocalMachine, SqlServerPath + "140", "SSMSInstallRoot", Path.Combine(drive, "sql140"));
            // SSMS 18 is expected, flagged true, although its folder does not exist. SSMS 17 is
            // not expected.
            Seed(Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server Management Studio\18", "SSMSInstallRoot", ssms18);
            Seed(Registry.LocalMachine, @"SOFTWARE\Microsoft\Microsoft SQL Server Management Studio\17", "SSMSInstallRoot", Path.Combine(drive, "ssms17"));
            // Under Mono a backslash is part of a folder name, so each relative path that the code
            // joins to ManagementStudio is one folder.
            var studios = new[] { sql130, sql150 }.Select(root => Path.Combine(root, "Tools", "Binn", "ManagementStudio")).ToArray();
            foreach (var studio in studios)
            {
                Touch(Path.Combine(studio, "Ssms.exe"));
                // A lower-case binn folder in each studio; only one of them is expected to be
                // deleted.
                Directory.CreateDirectory(Path.Combine(studio, @"Tools\binn"));
            }
            // Only sql130's studio gets the RalteVia extension folder, and only its Tools\binn
            // disappears.
            Directory.CreateDirectory(Path.Combine(studios[0], @"Tools\Binn\ManagementStudio\Extensions\RalteVia"));

            var paths = new SqlInstaller().GetSQLServerPaths();

            // Item2 is false for roots from VerSpecificRootDir and true for the SSMS 18 root.
            // Results are sorted by path before comparing.
            Assert.Equal(new[] { Tuple.Create(sql130, false), Tuple.Create(sql150, false), Tuple.Create(ssms18, true) }, paths.OrderBy(p => p.Item1, StringComparer.Ordinal));
            Assert.False(Directory.Exists(Path.Combine(studios[0], @"Tools\binn")));
            Assert.True(Directory.Exists(Path.Combine(studios[1], @"Tools\binn")));
        }

        #endregion
    }
}
