/*
 * Tests drive Program.Main through its exit code, pointing the stubbed package manager at a
 * temporary WINDOWSAPPS folder whose subfolders act as installed packages. Each test builds its
 * own folder first, because the stub reads the variable on every query.
 */
using System;
using System.IO;
using Xunit;

// 全テストが WINDOWSAPPS と同じ出力ファイルを使うので並列に実行しない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tab10Utl.Tests
{
    public class ProgramTests
    {
        const string RecoveryPackage = "LorvolinCorporation.LorvolinPCRecoveryDiscCreati_1.0.0.0_x64__eewqyxmkz9mn0";

        /// <summary>
        /// 一時フォルダーに WINDOWSAPPS を作り、そのパスを返す
        /// </summary>
        static string MakeWindowsApps()
        {
            // A random folder name gives each test an empty package set, so folders from earlier
            // tests never show up.
            string windowsApps = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(windowsApps);
            Environment.SetEnvironmentVariable("WINDOWSAPPS", windowsApps);
            return windowsApps;
        }

        [Fact]
        public void GetInfoWritesOneLinePerPackage()
        {
            string windowsApps = MakeWindowsApps();
            string notepad = Directory.CreateDirectory(Path.Combine(windowsApps, "Sample.Notepad_1.2.3.4_x64__abcdefghjkmnp")).FullName;
            File.WriteAllText(Path.Combine(notepad, "AppxManifest.xml"), "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Properties><DisplayName>Sample Notepad</DisplayName></Properties></Package>");
            // No manifest is written here, so the expected line has an empty DisplayName, and
            // 65535 is the largest value a ushort Build can hold.
            Directory.CreateDirectory(Path.Combine(windowsApps, "Sample.NoManifest_10.0.65535.7_neutral__abcdefghjkmnp"));
            string outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvolin", "pcinfo", "SetTab10temp.txt");
            string[] expected =
            {
                "DisplayName: \tVersion: 10.0.65535.7\tPackageFullName: Sample.NoManifest_10.0.65535.7_neutral__abcdefghjkmnp",
                "DisplayName: Sample Notepad\tVersion: 1.2.3.4\tPackageFullName: Sample.Notepad_1.2.3.4_x64__abcdefghjkmnp"
            };

            // Both runs must yield the same two lines, so the output file must not accumulate
            // lines across runs.
            for (int run = 0; run < 2; ++run)
            {
                Assert.Equal(0, Program.Main(new[] { "/getinfo" }));
                string[] lines = File.ReadAllLines(outputPath);
                // Folder order is not fixed, so the lines are sorted ordinally, which puts
                // "NoManifest" before "Notepad" because 'M' sorts before 't'.
                Array.Sort(lines, StringComparer.Ordinal);
                Assert.Equal(expected, lines);
            }

            // パッケージの問い合わせが失敗したら 1 を返す
            Directory.CreateDirectory(Path.Combine(windowsApps, "Deleted"));
            // "Deleted" splits on '_' into one part, so reading the version part throws in the
            // stub, and Main must return 1.
            Assert.Equal(1, Program.Main(new[] { "/getinfo" }));
        }

        [Fact]
        public void GetRecvTellsWhetherTheRecoveryDiscCreatorIsInstalled()
        {
            string windowsApps = MakeWindowsApps();
            // The last part differs, so this folder's family name does not match the one /getrecv
            // asks for, and the result is 1.
            Directory.CreateDirectory(Path.Combine(windowsApps, "LorvolinCorporation.LorvolinPCRecoveryDiscCreati_1.0.0.0_x64__otherpublish"));
            Assert.Equal(1, Program.Main(new[] { "/getrecv" }));

            Directory.CreateDirectory(Path.Combine(windowsApps, RecoveryPackage));
            Assert.Equal(0, Program.Main(new[] { "/getrecv" }));
        }

        [Fact]
        public void BadArgumentsExitWithOne()
        {
            // The recovery package is installed, so each 1 below comes from the arguments alone.
            Directory.CreateDirectory(Path.Combine(MakeWindowsApps(), RecoveryPackage));
            Assert.Equal(1, Program.Main(new string[0]));
            Assert.Equal(1, Program.Main(new[] { "/getrecv", "/getinfo" }));
            Assert.Equal(1, Program.Main(new[] { "/getall" }));
        }
    }
}
