/*
 * A console tool that takes exactly one switch and reports its result only through an exit code of
 * 0 or 1. With the info switch it deletes a text file under the common application data folder,
 * then enumerates the packages registered for the current user through PackageManager and appends
 * one tab-separated line per package with its display name, four-part version and full name. With
 * the other switch it only checks whether any package with one fixed family name is registered for
 * the user. Display names that are resource references are resolved from the package's
 * resources.pri through the shell's indirect-string loader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Tab10Utl
{
    class Program
    {
        /// <summary>
        /// Options are compared with string.Equals, which is ordinal and case-sensitive, so
        /// "/GETINFO" falls through to exit code 1.
        /// </summary>
        static readonly string GetInfoOption = "/getinfo";
        static readonly string GetRecvOption = "/getrecv";

        internal static class NativeMethods
        {
            /// <summary>
            /// SHLoadIndirectString returns an HRESULT; the caller treats only 0 as success and
            /// passes the buffer size in characters.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true, SetLastError = false, BestFitMapping = false, ThrowOnUnmappableChar = true)]
            public static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);
        }

        public static int Main(string[] args)
        {
            // Any argument count other than one is rejected with exit code 1 before either option
            // is checked.
            if (args.Length != 1)
            {
                return 1;
            }
            if (args[0].Equals(GetInfoOption))
            {
                return OutputStoreInfo(); // ストア情報取得
            }
            else if (args[0].Equals(GetRecvOption))
            {
                return RecvUtilInstalled(); // リカバリーユーティリティインストール確認
            }
            else
            {
                return 1; // 引数が不正
            }
        }

        /// <summary>
        /// ストア情報ファイルを出力する
        /// </summary>
        private static int OutputStoreInfo()
        {
            // This is the same path that OutputFile builds, and the two must stay in step or the
            // delete would miss the file that lines are appended to.
            string outputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvolin", "pcinfo", "SetTab10temp.txt");

            // ストア情報のファイルを削除する
            if (File.Exists(outputPath))
            {
                // A failed delete is ignored, so the old contents remain and the new lines are
                // appended after them.
                try
                {
                    File.Delete(outputPath);
                }
                catch (Exception)
                {
                }
            }

            // ストアアプリの情報を取得する
            PackageManager packageManager = new PackageManager();
            try
            {
                // An empty user security ID selects the packages of the current user.
                IEnumerable<Package> packages = packageManager.FindPackagesForUser(String.Empty);
                int packageCount = 0;
                foreach (Package package in packages)
                {
                    GetPackageInfo(package);
                    ++packageCount;
                }
                // Zero packages still gives 0; only an exception thrown while enumerating gives 1,
                // and OutputFile's bool result is not consulted, so failed writes do not change
                // the exit code.
                if (packageCount < 1)
                {
                    return 0;     // インストール済パッケージが一つもなくても異常ではない
                }
            }
            catch (Exception)
            {
                return 1;         // ストアAPIでの不明な情報取得異常
            }
            return 0;
        }

        /// <summary>
        /// リカバリーユーティリティのインストール状態を調べて返す
        /// </summary>
        private static int RecvUtilInstalled()
        {
            PackageManager packageManager = new PackageManager();
            try
            {
                // The second argument is a package family name; the loop only counts matches, so
                // exit code 0 means at least one matching package is registered.
                IEnumerable<Package> packages = packageManager.FindPackagesForUser(String.Empty, "LorvolinCorporation.LorvolinPCRecoveryDiscCreati_eewqyxmkz9mn0");
                int packageCount = 0;
                foreach (Package package in packages)
                {
                    ++packageCount;
                }
                if (packageCount < 1)
                {
                    return 1;     // 未インストール
                }
            }
            catch (Exception)
            {
                return 1;         // ストアAPIでの不明な情報取得異常
            }
            return 0;
        }

        /// <summary>
        /// 各パッケージの情報を調査してファイルに出力する
        /// </summary>
        private static void GetPackageInfo(Package package)
        {
            // パッケージの表示名を取得する
            string displayName = "";
            try
            {
                // If anything in this block throws, such as a missing install location, manifest
                // or DisplayName element, only the "DisplayName: " label is kept and the line is
                // still written.
                string packagePath = package.InstalledLocation.Path;
                string manifestPath = Path.Combine(packagePath, "AppxManifest.xml");
                string resourcePath = Path.Combine(packagePath, "resources.pri"); // デフォルトの言語リソース

                XmlDocument manifest = new XmlDocument();
                manifest.Load(manifestPath);
                // Takes the first DisplayName element in document order anywhere in the manifest.
                string displayRaw = manifest.GetElementsByTagName("DisplayName")[0].InnerText;
                string resolvedDisplayName = "";
                if (displayRaw.Contains("ms-resource:") && !displayRaw.Contains("/"))
                {
                    string xmlResourceName = displayRaw.Substring("ms-resource:".Length);
                    string uri = "ms-resource://" + package.Id.Name + "/resources/" + xmlResourceName;
                    resolvedDisplayName = ExtractStringFromPRIFile(resourcePath, uri);
                }
                else if (displayRaw.Contains("ms-resource:"))
                {
                    resolvedDisplayName = ExtractStringFromPRIFile(resourcePath, displayRaw);
                }
                else
                {
                    resolvedDisplayName = displayRaw;
                }
                displayName = "DisplayName: " + resolvedDisplayName;
            }
            catch (Exception) { displayName = "DisplayName: "; }

            // バージョンを文字列型で取得する
            PackageVersion packageVersion = package.Id.Version;
            string version = string.Format("Version: {0}.{1}.{2}.{3}", packageVersion.Major, packageVersion.Minor, packageVersion.Build, packageVersion.Revision);

            // パッケージのフルネームを取得する
            string packageFullName = "PackageFullName: " + package.Id.FullName;

            // ファイルに出力する
            OutputFile(String.Format("{0}\t{1}\t{2}", displayName, version, packageFullName));
        }

        /// <summary>
        /// 指定した文字列でファイルに出力する
        /// </summary>
        private static bool OutputFile(string infoString)
        {
            try
            {
                string outputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lorvolin", "pcinfo");
                string outputPath = Path.Combine(outputDirectory, "SetTab10temp.txt");

                if (!Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                // The second argument appends to the file, and UTF8Encoding(false) writes no byte
                // order mark; the file is reopened for each line.
                using (StreamWriter sw = new StreamWriter(outputPath, true, new UTF8Encoding(false)))
                {
                    sw.WriteLine(infoString); // 情報を追加書き込み
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// pathToPRIで指定するリソースファイルから文字列リソースを取得する
        /// </summary>
        internal static string ExtractStringFromPRIFile(string pathToPRI, string resourceKey)
        {
            try
            {
                // Builds "@{<pri path>? <resource uri>}"; the doubled braces in the format string
                // produce literal braces.
                string loadString = string.Format("@{{{0}? {1}}}", pathToPRI, resourceKey);
                // Results longer than the 1024-character buffer, terminator included, do not fit.
                StringBuilder outBuff = new StringBuilder(1024);
                if (NativeMethods.SHLoadIndirectString(loadString, outBuff, outBuff.Capacity, IntPtr.Zero) == 0)
                {
                    return outBuff.ToString();
                }
            }
            catch (Exception) { }
            // An empty string is returned both for a nonzero HRESULT and for an exception, so
            // callers cannot tell a missing resource from an empty one.
            return "";
        }
    }
}
