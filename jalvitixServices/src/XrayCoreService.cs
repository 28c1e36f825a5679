using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace jalvitix.Services
{
    /// <summary>
    /// Xray-core service for download, search, and version management
    /// </summary>
    public class XrayCoreService
    {
        private const string XRAY_VERSION = "v26.1.18";
        private static readonly string[] XrayFileNames = ["xray.exe", "xray.bin", "xray"];

        /// <summary>
        /// Gets the full path to xray.exe, xray.bin or xray
        /// Search order:
        ///   1. %LocalAppData%\skynes\jalvitix\res\vCore\   ← installed location (primary)
        ///   2. vCore\{arch}\ next to running exe         ← portable/single-folder
        ///   3. Ancestor-walk              ← source / dev build
        /// </summary>
        public Task<string?> GetXrayPathAsync()
        {
            // An unknown process architecture falls back to the x64 folder.
            var archFolder = GetArchFolderName();

            // 1. Check %LocalAppData%\skynes\jalvitix\res\vCore (AppData First)
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var installedPath = Path.Combine(localAppData, "landedex", "jalvitix", "res", "vCore");
            // The installed location wins over the portable folder and over development builds,
            // even if those are newer.
            var path = FindXrayInFolder(installedPath);
            if (path != null) return Task.FromResult<string?>(path);

            // 2. Check portable location (architecture-aware)
            var appDir    = AppContext.BaseDirectory;
            var xrayPath  = Path.Combine(appDir, "vCore", archFolder);
            path = FindXrayInFolder(xrayPath);
            if (path != null) return Task.FromResult<string?>(path);

            // 3. Walk ancestor directories for dev/source builds
            path = FindDevXrayPath(appDir, archFolder);
            if (path != null) return Task.FromResult<string?>(path);

            // Null means no core was found in any of the three locations. Callers treat a null or
            // empty path as missing.
            return Task.FromResult<string?>(null);
        }

        /// <summary>
        /// Returns the version string of the bundled xray-core
        /// </summary>
        public string GetVersion() => XRAY_VERSION;

        /// <summary>
        /// Determines architecture-specific folder name (x64, x86, arm64, arm)
        /// </summary>
        private static string GetArchFolderName()
        {
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64   => "x64",
                Architecture.X86   => "x86",
                Architecture.Arm64 => "arm64",
                Architecture.Arm   => "arm",
                _                  => "x64"
            };
        }

        /// <summary>
        /// Walks up the directory tree looking for a development xray path
        /// pattern: &lt;ancestor&gt;/xray/&lt;arch&gt;/xray.exe
        /// </summary>
        private static string? FindDevXrayPath(string startPath, string arch)
        {
            // Checks at most six directories, starting with the base directory itself, and stops
            // early at the filesystem root where Parent becomes null.
            var dir = new DirectoryInfo(startPath);
            // Walk up at most 6 levels
            for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
            {
                // Check xray/<arch> at this level
                var xrayP = Path.Combine(dir.FullName, "xray", arch);
                // At each level xray/<arch> is checked before vCore/<arch>, and the first match
                // wins.
                var found = FindXrayInFolder(xrayP);
                if (found != null) return found;

                // Also check vCore/<arch> at this level
                var vCoreP = Path.Combine(dir.FullName, "vCore", arch);
                found = FindXrayInFolder(vCoreP);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Returns the first existing name from XrayFileNames in order, so xray.exe is preferred
        /// over xray.bin.
        /// </summary>
        private static string? FindXrayInFolder(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            foreach (var name in XrayFileNames)
            {
                var full = Path.Combine(folder, name);
                if (File.Exists(full)) return full;
            }
            return null;
        }
    }
}
