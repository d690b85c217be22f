// Stand-in for Windows' app package manager (WinRT), which only Windows has.
// The installed packages are the subfolders of the folder that the environment variable WINDOWSAPPS names,
// each named by its full name Name_Version_Architecture_ResourceId_PublisherId.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.ApplicationModel;
using Windows.Storage;

namespace Windows.Storage
{
    /// <summary>
    /// パッケージのインストール先フォルダー
    /// </summary>
    public class StorageFolder
    {
        public string Path { get; internal set; }
    }
}

namespace Windows.ApplicationModel
{
    /// <summary>
    /// パッケージのバージョン
    /// </summary>
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    /// <summary>
    /// パッケージの識別情報
    /// </summary>
    public class PackageId
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public PackageVersion Version { get; internal set; }
    }

    /// <summary>
    /// インストール済パッケージ
    /// </summary>
    public class Package
    {
        public PackageId Id { get; internal set; }
        public StorageFolder InstalledLocation { get; internal set; }
    }
}

namespace Windows.Management.Deployment
{
    /// <summary>
    /// WINDOWSAPPS のフォルダーからインストール済パッケージを探す
    /// </summary>
    public class PackageManager
    {
        /// <summary>
        /// インストール済の全パッケージを返す (ユーザーは一人だけ)
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            return FindPackagesForUser(userSecurityId, null);
        }

        /// <summary>
        /// ファミリー名が packageFamilyName のパッケージを返す (null なら全パッケージ)
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            // userSecurityId is ignored in this stub, unlike Windows, which returns only the
            // packages of the user that SID names, or of the current user when it is empty.
            List<Package> packages = new List<Package>();
            string windowsApps = Environment.GetEnvironmentVariable("WINDOWSAPPS");
            if (!Directory.Exists(windowsApps))
            {
                return packages;
            }
            foreach (string packagePath in Directory.GetDirectories(windowsApps))
            {
                string fullName = Path.GetFileName(packagePath);
                string[] parts = fullName.Split('_');
                if (packageFamilyName != null && !packageFamilyName.Equals(parts[0] + "_" + parts[4]))
                {
                    continue;
                }
                string[] numbers = parts[1].Split('.');
                PackageVersion version = new PackageVersion
                {
                    Major = UInt16.Parse(numbers[0]),
                    Minor = UInt16.Parse(numbers[1]),
                    Build = UInt16.Parse(numbers[2]),
                    Revision = UInt16.Parse(numbers[3])
                };
                packages.Add(new Package
                {
                    Id = new PackageId { Name = parts[0], FullName = fullName, Version = version },
                    InstalledLocation = new StorageFolder { Path = packagePath }
                });
            }
            return packages;
        }
    }
}
