using System.IO;
using System.Runtime.InteropServices;
using Architecture = System.Runtime.InteropServices.Architecture;

namespace LannoRex.Connectors.Direct
{
    // Where the game looks for the Bluetooth helper and what its files are called.
    public static class LinkHelperFiles
    {
        public const string Folder = "MonitorLink";

        public static HelperOs Current
        {
            get
            {
                // Anything that is neither Mac nor Linux is treated as Windows.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return HelperOs.MacOS;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return HelperOs.Linux;
                return HelperOs.Windows;
            }
        }

        public static string FileName(HelperOs os, Architecture processor)
        {
            switch (os)
            {
                case HelperOs.MacOS:
                    // Only Arm64 picks the arm build; every other processor gets the x64 name.
                    return processor == Architecture.Arm64
                        ? "ObnoRelLink-arm64"
                        : "ObnoRelLink-x64";

                case HelperOs.Linux:
                    // Linux and Windows have one build each, whatever the processor.
                    return "ObnoRelLink";

                default:
                    return "ObnoRelLink.exe";
            }
        }

        // What a build of this project names the file, whatever its processor.
        public static string BuiltFileName(HelperOs os)
        {
            return os == HelperOs.Windows ? "ObnoRelLink.exe" : "ObnoRelLink";
        }

        /// <summary>
        /// These match the Processors list: only a Mac has an arm64 build.
        /// </summary>
        public static string RuntimeId(HelperOs os, Architecture processor)
        {
            switch (os)
            {
                case HelperOs.MacOS:
                    return processor == Architecture.Arm64 ? "osx-arm64" : "osx-x64";

                case HelperOs.Linux:
                    return "linux-x64";

                default:
                    return "win-x64";
            }
        }

        // The processors a folder must hold to be complete. A Mac folder holds both,
        // since a Mac may have either processor.
        public static Architecture[] Processors(HelperOs os)
        {
            return os == HelperOs.MacOS
                ? new[] { Architecture.Arm64, Architecture.X64 }
                : new[] { Architecture.X64 };
        }

        // dataPath is UnityEngine.Application.dataPath: ".../ObnoRel Golf Solutions.app/Contents"
        // on a Mac, ".../ObnoRel Golf Solutions_Data" on Windows. Elsewhere the folder
        // sits next to the data folder, not inside it.
        public static string FolderIn(HelperOs os, string dataPath)
        {
            // On a Mac the folder is inside the bundle at
            // Contents/Resources/Data/StreamingAssets/MonitorLink.
            if (os == HelperOs.MacOS)
            {
                return Path.Combine(Path.Combine(dataPath ?? string.Empty, Path.Combine(MacStreamingAssets)), Folder);
            }

            // A null dataPath becomes empty, and the result is then just the folder name, relative
            // to the working directory.
            return Path.Combine(Path.GetDirectoryName(dataPath ?? string.Empty) ?? string.Empty, Folder);
        }

        public static string PlayerPath(HelperOs os, string dataPath, Architecture processor)
        {
            return Path.Combine(FolderIn(os, dataPath), FileName(os, processor));
        }

        // Where the helper folder sits inside a Mac app bundle.
        public static readonly string[] MacStreamingAssets = new[] { "Resources", "Data", "StreamingAssets" };
    }
}
