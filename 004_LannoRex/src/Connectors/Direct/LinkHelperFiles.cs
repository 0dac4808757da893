using System.IO;
using System.Runtime.InteropServices;

namespace LannoRex.Connectors.Direct
{
    // Where the helper lives, and what it is called on each computer.
    public static class LinkHelperFiles
    {
        // The folder the helper is installed in.
        public const string Folder = "MonitorLink";

        /// <summary>
        /// Anything that is neither macOS nor Linux is treated as Windows.
        /// </summary>
        public static HelperOs Current
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return HelperOs.MacOS;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return HelperOs.Linux;
                return HelperOs.Windows;
            }
        }

        // The file installed for one computer. On a Mac there are two,
        // one for each processor.
        public static string FileName(HelperOs os, Architecture processor)
        {
            switch (os)
            {
                // Only Arm64 gets the arm build; every other processor gets x64.
                case HelperOs.MacOS: return processor == Architecture.Arm64 ? "HomeNineLink-arm64" : "HomeNineLink-x64";
                case HelperOs.Linux: return "HomeNineLink";
                default: return "HomeNineLink.exe";
            }
        }

        // What the build leaves, before it is renamed per computer.
        public static string BuiltFileName(HelperOs os)
        {
            return os == HelperOs.Windows ? "HomeNineLink.exe" : "HomeNineLink";
        }

        public static string RuntimeId(HelperOs os, Architecture processor)
        {
            switch (os)
            {
                case HelperOs.MacOS: return processor == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
                // Linux and Windows are built for x64 only, whatever the processor.
                case HelperOs.Linux: return "linux-x64";
                default: return "win-x64";
            }
        }

        // The processors the helper is built for: both on a Mac.
        public static Architecture[] Processors(HelperOs os)
        {
            return os == HelperOs.MacOS
                ? new[] { Architecture.Arm64, Architecture.X64 }
                : new[] { Architecture.X64 };
        }

        // Where a built macOS bundle keeps its streaming assets, below
        // Application.dataPath.
        public static readonly string[] MacStreamingAssets = { "Resources", "Data", "StreamingAssets" };

        // The helper's folder, given Application.dataPath.
        public static string FolderIn(HelperOs os, string dataPath)
        {
            // On a Mac the folder sits inside the bundle,
            // dataPath/Resources/Data/StreamingAssets/MonitorLink; elsewhere it sits beside the
            // data folder, in its parent. A null dataPath is treated as empty.
            return os == HelperOs.MacOS
                ? Path.Combine(Path.Combine(dataPath ?? string.Empty, Path.Combine(MacStreamingAssets)), Folder)
                : Path.Combine(Path.GetDirectoryName(dataPath ?? string.Empty) ?? string.Empty, Folder);
        }

        public static string PlayerPath(HelperOs os, string dataPath, Architecture processor)
        {
            return Path.Combine(FolderIn(os, dataPath), FileName(os, processor));
        }
    }
}
