/*
 * Exercises Program's converter and MainLogic against LAS files built byte by byte in a temporary
 * folder per test. Dispose deletes that folder recursively. RunMainLogic captures what MainLogic
 * prints by swapping Console.Out and restoring it even when MainLogic throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PointStream;
using Xunit;

// The tests share Program's static converter and flags.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConverterCLI.Tests
{
    public class ConverterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes into a fresh directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("ConverterCLI").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // A LAS file of the given version and point format: its 375-byte public header, with the
        // bounds x [1, 10] y [2, 20] z [3, 30], then 200 bytes of points.
        string WriteLas(string name, byte minor, byte format, ulong points) {
            // Header fields not written below stay zero.
            byte[] bytes = new byte[575];
            Encoding.ASCII.GetBytes("LASF").CopyTo(bytes, 0);
            // Byte 24 is the major version, 25 the minor, and 104 the point format.
            bytes[24] = 1;
            bytes[25] = minor;
            bytes[104] = format;
            (minor >= 4 ? BitConverter.GetBytes(points) : BitConverter.GetBytes((uint)points)).CopyTo(bytes, minor >= 4 ? 247 : 107);
            // Stored as max then min per axis from offset 179, the order Metadata reads them back.
            double[] bounds = { 10, 1, 20, 2, 30, 3 };
            for (int i = 0; i < bounds.Length; i++) BitConverter.GetBytes(bounds[i]).CopyTo(bytes, 179 + 8 * i);
            // Point bytes are i truncated to a byte, for example 375 gives 119, so copies can be
            // compared byte for byte.
            for (int i = 375; i < bytes.Length; i++) bytes[i] = (byte)i;
            string path = Path.Combine(dir, name);
            // Names may contain subfolders, such as Converter/a.las, so the parent directory is
            // created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        static string RunMainLogic(params string[] args) {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Console.Out is restored in finally so a throwing MainLogic does not leave later
            // output redirected.
            try { Program.MainLogic(args); } finally { Console.SetOut(console); }
            return output.ToString();
        }

        [Fact]
        public void DefaultConversionCopiesTheLasFilesOfTheSourceFolder() {
            string a = WriteLas("Converter/a.las", 2, 3, 1234);
            string b = WriteLas("Converter/b.LAZ", 4, 0x87, 56);
            File.WriteAllText(Path.Combine(dir, "Converter", "notes.txt"), "not a point cloud");

            // MainLogic runs with no arguments and its output is ignored; the conversion itself
            // goes through Program._converter.
            RunMainLogic();
            string processed = Path.Combine(dir, "Converter", "processed");
            Converter.ConverterResult result = Program._converter.Convert(Path.Combine(dir, "Converter"), processed);

            // Only the two point-cloud files count; notes.txt is skipped, while b.LAZ with an
            // uppercase extension is included.
            Assert.Equal(2UL, result.fileCount);
            // 1290 is 1234 + 56, the counts written into the two headers.
            Assert.Equal(1290UL, result.pointCount);
            Assert.Equal(new[] { "a.las", "b.LAZ" }, Directory.GetFiles(processed).Select(Path.GetFileName).Order());
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(processed, "a.las")));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(processed, "b.LAZ")));
        }

        [Fact]
        public void PointCountIsReadFromTheLasHeader() {
            Assert.Equal(1234UL, Program._converter.getPointCountDataSource(WriteLas("a.las", 2, 3, 1234)));
            // Five billion exceeds the uint range, so it only fits the 64-bit LAS 1.4 count at
            // offset 247.
            Assert.Equal(5_000_000_000UL, Program._converter.getPointCountDataSource(WriteLas("b.laz", 4, 0x87, 5_000_000_000)));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a point cloud");
            // A file that is not LAS is expected to yield 0 rather than throw.
            Assert.Equal(0UL, Program._converter.getPointCountDataSource(Path.Combine(dir, "notes.txt")));
        }

        [Fact]
        public void PointAttributesFollowThePointFormat() {
            // Point format 3 is expected to give position, GPS time and RGB.
            Assert.Equal(PointAttributes.Position | PointAttributes.GpsTime | PointAttributes.Rgb,
                Program._converter.getPointAttributesDataSource(WriteLas("a.las", 2, 3, 1)));
            // The format byte 0x80 | 10 has its high bit set; the expected result is that of
            // format 10, with all five attributes.
            Assert.Equal(PointAttributes.Position | PointAttributes.GpsTime | PointAttributes.Rgb | PointAttributes.Nir | PointAttributes.Waveform,
                Program._converter.getPointAttributesDataSource(WriteLas("b.laz", 4, 0x80 | 10, 1)));
        }

        [Fact]
        public void ProgressIsCompleteAfterConversion() {
            string a = WriteLas("source/a.las", 2, 3, 1234);
            WriteLas("source/b.laz", 4, 0x87, 56);

            Program._converter.Convert(Path.Combine(dir, "source"), Path.Combine(dir, "processed"));

            Assert.Equal(1, Program._converter.getTotalConversionProgress());
            Assert.Equal(1, Program._converter.getWeightedConversionProgress());
            // Passing default checks that a converted source returns its own entry, 1234 points
            // fully done, rather than the argument.
            var partition = Program._converter.getJobPartitionProgress(default, a);
            Assert.Equal((1234UL, 1.0), (partition.pointCount, partition.completion));
            // For a path never converted, the argument is expected back unchanged.
            var unknown = new Converter.ConverterProgressParameters.ParametersSourceFile { pointCount = 7, completion = 0.25 };
            Assert.Equal(unknown, Program._converter.getJobPartitionProgress(unknown, Path.Combine(dir, "unknown.las")));
        }

        [Fact]
        public void PartitionFullModeCopiesEachSource() {
            // "C:" inside a Unix path is not a drive.
            string a = WriteLas("runC:1/a.las", 2, 3, 1234);
            string b = WriteLas("b.las", 4, 7, 56);
            // output ends with a separator because partition file names are appended to it by
            // plain concatenation.
            string output = Path.Combine(dir, "out") + "/", root = Path.Combine(dir, "root");
            // root exists with a subfolder; the test expects MainLogic to delete it recursively.
            Directory.CreateDirectory(Path.Combine(root, "old"));
            File.WriteAllText(Path.Combine(dir, "meta.bin"), "METADATA");

            // The sources are joined with ';' and the last argument, false, selects full mode.
            string printed = RunMainLogic("100", "50", "20", "source.json", Path.Combine(dir, "meta.bin"), output, root, $"{a};{b}", Path.Combine(dir, "dest"), "false");

            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(output + "partition-0-full.laz"));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(output + "partition-1-full.laz"));
            Assert.True(Directory.Exists(output + "heatmaps"));
            Assert.False(Directory.Exists(root));
            // The printed line is a's header as formatted by Metadata.ToString; the doubles 1 and
            // 10 print without decimals.
            Assert.Contains("Points: 1234 Bounds: x [1, 10] y [2, 20] z [3, 30]", printed);
        }

        [Fact]
        public void PartitionRangeModeSplitsEachSourceAtOneBoundary() {
            string[] sources = { WriteLas("a.las", 2, 3, 1234), WriteLas("b.las", 4, 7, 56) };
            string output = Path.Combine(dir, "out") + "/", metadata = Path.Combine(dir, "meta.bin");
            File.WriteAllText(metadata, "METADATA");

            // Same arguments as full mode except the last, true, which selects range mode.
            RunMainLogic("100", "50", "20", "source.json", metadata, output, Path.Combine(dir, "root"), string.Join(';', sources), Path.Combine(dir, "dest"), "true");

            // The boundary is headerSize + 227 - byteCount = 277; the text goes at 336 in the header
            // file and at 336 + 8 in the points file.
            for (int i = 0; i < sources.Length; i++) {
                byte[] source = File.ReadAllBytes(sources[i]);
                byte[] header = File.ReadAllBytes($"{output}partition-{i}-header.laz");
                byte[] points = File.ReadAllBytes($"{output}partition-{i}-points.laz");
                // The header file keeps the source's first 277 bytes unchanged.
                Assert.Equal(source[..277], header[..277]);
                // The points file starts with the 8 bytes of meta.bin, followed by 50 source bytes
                // from offset 277.
                Assert.Equal("METADATA", Encoding.ASCII.GetString(points[..8]));
                Assert.Equal(source[277..327], points[8..58]);
                // Both files are expected to end with the text 1000 followed by the digits of
                // ulong.MaxValue.
                Assert.Equal($"1000{ulong.MaxValue}", Encoding.ASCII.GetString(points[344..]));
                Assert.Equal($"1000{ulong.MaxValue}", Encoding.ASCII.GetString(header[336..]));
            }
        }

        [Fact]
        public void BeforeByteRewritesBytesThroughFontOnlyWhenSet() {
            byte[] bytes = { (byte)'A', 0x00, 0x7F, (byte)' ', 0xE9 };
            Program.beforeByte(bytes);
            // With _byteyrange unset, beforeByte leaves every byte as it was.
            Assert.Equal(new byte[] { (byte)'A', 0x00, 0x7F, (byte)' ', 0xE9 }, bytes);

            Program._byteyrange = true;
            // The flag is reset in finally so a failing call cannot leak it into later tests.
            try { Program.beforeByte(bytes); } finally { Program._byteyrange = false; }
            // With the flag set, 'A' and the space survive, while 0x00, 0x7F and 0xE9 each become
            // '.'.
            Assert.Equal(Encoding.ASCII.GetBytes("A.. ."), bytes);
        }
    }
}
