/*
 * Runs a command-line partition job and then a full conversion, using one shared converter.
 * MainLogic configures the converter from settings.json. Given exactly ten arguments, it calls
 * partitionSources, which maps drive-letter paths through the registry, splits or copies each
 * source file into .laz files, and returns the first source's metadata. Main afterwards always
 * converts the source folder into its processed folder. A handler registered during initialization
 * disposes the converter at process exit.
 */
using CLI;
using Microsoft.Win32;
using Octree;
using PointStream;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ConverterCLI
{
    public partial class Program
    {

        /// <summary>
        /// Both paths are relative to the working directory. When a Converter folder exists there,
        /// it is the source and Converter/processed is the destination. Otherwise the parent folder
        /// is the source and ./Converter/processed is the destination.
        /// </summary>
        static string converterSourceFile = Directory.Exists("Converter") ? "Converter" : "..";
        static string converterProcessedDestination = Directory.Exists("Converter") ? Path.Combine("Converter","processed") : Path.Combine(".", "Converter", "processed");

        /// <summary>
        /// Created on first use of the class and shared by every static method here. Only
        /// appDomainDecon disposes it.
        /// </summary>
        public static CppConverter _converter = new CppConverter();

        /// <summary>
        /// Read by beforeByte to decide whether section bytes are rewritten to glyphs.
        /// </summary>
        public static bool _byteyrange;
        public static bool _jobUnderway;

        public static bool sourceIsWeb;

        public static void InitializeConverter() {
            // Deduplication is switched on whatever settings.json holds, before the other settings
            // are applied.
            _converter.Deduplicate = true;

            CLI.ConverterSettings settings = loadSettings();
            _converter.VerboseNetwork = settings.VerboseNetwork;
            _converter.EqualizePartitionCost = settings.EqualizePartitions;

            AppDomain appDomain = AppDomain.CurrentDomain;
            // Disposal of the shared converter is tied to process exit, so it comes after Main's
            // final Convert.
            appDomain.ProcessExit += new EventHandler(appDomainDecon);
        }

        static void Main(string[] args) {

            MainLogic(args);

            sourceIsWeb = false;
            // Runs whether or not the partition step ran, including after the usage line was
            // printed.
            _converter.Convert(converterSourceFile, converterProcessedDestination);
        }

        /// <summary>
        /// Sets up the converter, then runs the partition when given its ten arguments.
        /// </summary>
        public static void MainLogic(string[] args) {
            InitializeConverter();

            // Exactly ten arguments run the partition. Any other non-zero count prints the usage
            // line, and no arguments skips straight back to Main. Malformed numbers or flags make
            // long.Parse or bool.Parse throw a FormatException.
            if (args.Length == 10) {
                Metadata metadata = partitionSources(long.Parse(args[0]), long.Parse(args[1]), long.Parse(args[2]), args[3], args[4], args[5], args[6], args[7], args[8], bool.Parse(args[9]));
                Console.WriteLine(metadata);
            } else if (args.Length != 0) {
                Console.WriteLine("Usage: ConverterCLI [headerSize byteCount pointSize sourceMetadata destinationMetadata destinationFolder rootDestinationFolder source destination makeByteyRange]");
            }
        }

        static CLI.ConverterSettings loadSettings() {
            // Reads settings.json next to the executable, not in the working directory. A missing
            // file makes File.ReadAllText throw.
            return JsonSerializer.Deserialize<CLI.ConverterSettings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
        }

        static void appDomainDecon(object sender, EventArgs e) {
            _converter.Dispose();
        }

        /// <summary>
        /// The byte's glyph: the byte itself where it is printable ASCII, '.' otherwise.
        /// </summary>
        public static int font(byte value) {
            // For example 0x41 stays 65 ('A'), while 0x0A and 0x80 both become 46 ('.').
            return value >= 0x20 && value <= 0x7E ? value : '.';
        }

        /// <summary>
        /// Rewrites the array in place. The switch is the static _byteyrange field, not an
        /// argument.
        /// </summary>
        public static void beforeByte(byte[] targets, int headerSize = 375) {
            if (_byteyrange) {
                for (int i = 0; i < targets.Length; i++) {
                    targets[i] = (byte)(font(targets[i]));
                }
            }
        }

        public static Metadata partitionSources(long headerSize, long byteCount, long pointSize, string sourceMetadata, string destinationMetadata, string destinationFolder, string rootDestinationFolder, string source, string destination, bool makeByteyRange) {
            _jobUnderway = true;
            sourceIsWeb = false;

            // Data from CLI == these paths are FILES, not folders
            string[] sourcesraw = source.Replace("\"", "").Split(';');

            Console.WriteLine($"Conversion from sources ({sourcesraw.Length}):");
            foreach (string name in sourcesraw) {
                Console.WriteLine($"\t->{name}");
            }

            // Convert all drives sent to Unix mounts
            for (int i = 0; i < sourcesraw.Length; i++) {
                // A path that starts with the drive C:, D: or Z: is mapped. The drive prefix is
                // replaced by a folder read from the registry, and backslashes become '/'.
                if (sourcesraw[i].StartsWith("C:")) {
                    using var appPath = (RegistryKey)Registry.LocalMachine.OpenSubKey("Software\\Unix\\AppPath");

                    using var windowsFolder = appPath.OpenSubKey("WindowsFolder");
                    var windowsPath = (string)windowsFolder.GetValue("");

                    // Replace removes every C:\ occurrence and turns backslashes into '/'. For
                    // example C:\data\x.las becomes {windowsPath}/data/x.las, where windowsPath is
                    // the default value of the WindowsFolder subkey.
                    string suffix = sourcesraw[i].Replace(@"C:\", "").Replace(@"\", @"/");

                    sourcesraw[i] = $"{windowsPath}/{suffix}";
                } else if (sourcesraw[i].StartsWith("D:")) {
                    using var appPath = (RegistryKey)Registry.LocalMachine.OpenSubKey("Software\\Unix\\AppPath");

                    using var dataFolder = appPath.OpenSubKey("DataFolder");
                    var dataPath = (string)dataFolder.GetValue("");

                    string suffix = sourcesraw[i].Replace(@"D:\", "").Replace(@"\", @"/");

                    sourcesraw[i] = $"{dataPath}/{suffix}";
                } else if (sourcesraw[i].StartsWith("Z:")) {
                    using var appPath = (RegistryKey)Registry.LocalMachine.OpenSubKey("Software\\Unix\\AppPath");

                    using var bpeFolder = appPath.OpenSubKey("BpeFolder");
                    var bpePath = (string)bpeFolder.GetValue("");

                    string suffix = sourcesraw[i].Replace(@"Z:\", "").Replace(@"\", @"/");

                    sourcesraw[i] = $"{bpePath}/{suffix}";
                }
            }

            // Root for all process destinations
            if (!Directory.Exists(destination)) {
                Directory.CreateDirectory(destination);
            }

            Console.WriteLine($"Conversion into folder:\n\t->{destinationFolder}");
            Console.WriteLine($"Source Metadata: {sourceMetadata}\nDestination Metadata: {destinationMetadata}");
            Console.WriteLine($"Header Size: {headerSize} LAZ Data size: {byteCount}");

            if (!Directory.Exists(destinationFolder)) Directory.CreateDirectory(destinationFolder);
            // destinationFolder is joined to names by plain concatenation, so it must end with a
            // path separator. For example, out/ gives out/heatmaps and out/partition-0-full.laz.
            if (!Directory.Exists(destinationFolder + "heatmaps")) Directory.CreateDirectory(destinationFolder + "heatmaps");

            if (Directory.Exists(rootDestinationFolder)) {
                // The root folder is deleted with all its contents, after destinationFolder was
                // created.
                Directory.Delete(rootDestinationFolder, true);
            }

            // The boundary between the header and points sections, the same for every source.
            headerSize = headerSize + 227L - byteCount;

            for (int i = 0; i < sourcesraw.Length; i++) {
                var sourceFile = sourcesraw[i];

                // When splitting there are two passes, header then points. Otherwise one pass
                // copies the whole file.
                for (int sectionIndex = 0; sectionIndex < (makeByteyRange ? 2 : 1); sectionIndex++) {

                    // For the first source this gives partition-0-header.laz and
                    // partition-0-points.laz when splitting, or partition-0-full.laz when not.
                    var destinationFile = "partition-" + i + '-' + (!makeByteyRange ? "full" : sectionIndex == 0 ? "header" : "points") + ".laz";

                    string destinationFilePath = $"{destinationFolder}{destinationFile}";

                    byte[] sourceBytes = null;
                    if (makeByteyRange) {
                        // The whole file is read on each pass and sliced. The header is [0,
                        // headerSize) and the points are [headerSize, headerSize + byteCount), so
                        // 502 and 100 give 0..502 and 502..602. A slice end past the file's length
                        // throws ArgumentOutOfRangeException.
                        sourceBytes = File.ReadAllBytes(sourceFile)[(int)(sectionIndex == 0 ? 0 : headerSize)..(int)(sectionIndex == 0 ? headerSize : headerSize + byteCount)];
                        beforeByte(sourceBytes, 0);
                    } else {
                        sourceBytes = File.ReadAllBytes(sourceFile);
                    }

                    if (sectionIndex == 1) {
                        // Each points file begins with the destination metadata bytes. Append
                        // creates the file when it is absent and otherwise adds to whatever it
                        // already holds.
                        byte[] metadataBytes = File.ReadAllBytes(destinationMetadata);

                        using (FileStream destinationStream = new FileStream(destinationFilePath, FileMode.Append, FileAccess.Write, FileShare.Write)) {
                            destinationStream.Write(metadataBytes);
                        }
                    }

                    if (byteCount == 0) {
                        // With a byteCount of zero, the file is removed before the write below,
                        // including metadata just appended to a points file. File.Delete does not
                        // throw when the file is absent.
                        File.Delete(destinationFilePath);
                    }

                    using (FileStream destinationStream = new FileStream(destinationFilePath, FileMode.Append, FileAccess.Write, FileShare.Write)) {
                        destinationStream.Write(sourceBytes);
                    }
                    if (makeByteyRange) {
                        // FileMode.Open needs an existing file, which the append above has
                        // created.
                        using (FileStream destinationStream = new FileStream(destinationFilePath, FileMode.Open, FileAccess.Write, FileShare.Write)) {
                            long metadataSize = new FileInfo(destinationMetadata).Length;

                            // Both values are written back to back with no separator: 4 bytes for
                            // 1000, then the 20 digits of ulong.MaxValue, 24 bytes in all.
                            string sectionDataStart = $"{1000}";
                            string sectionDataEnd = $"{ulong.MaxValue}";

                            // Overwrites ASCII text starting at byte 336, plus the metadata length
                            // in the points file that starts with it, without changing the file's
                            // length unless the write runs past its end.
                            destinationStream.Position = 336 + (sectionIndex == 1 ? metadataSize : 0);
                            destinationStream.Write(Encoding.ASCII.GetBytes(sectionDataStart));
                            destinationStream.Write(Encoding.ASCII.GetBytes(sectionDataEnd));
                        }
                    }
                }
            }

            // Only the first source, after drive mapping, supplies the returned metadata.
            Metadata result = Metadata.ReadFromLasPath(sourcesraw[0]);

            System.Threading.Thread.Sleep(1000); // Await file system

            return result;
        }
    }
}
