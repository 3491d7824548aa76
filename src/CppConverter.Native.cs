/*
 * Declares the P/Invoke entry points of the native converter library as private static externs of
 * an unsafe partial class. They cover getting and handing back a converter pointer, converting a
 * source folder into a destination, reading a file's point count and point attributes, querying
 * overall and per-file progress, and reading or setting the network, partition-cost and
 * deduplication flags. Some of these entry points return pointers rather than struct copies, which
 * is why the class is declared unsafe.
 */
using System.Runtime.InteropServices;
using PointStream;

namespace ConverterCLI
{
    /// <summary>
    /// Binding to the native converter library (libCppConverter; its stand-in is stubs/converter.cpp).
    /// </summary>
    public unsafe partial class CppConverter
    {
        /// <summary>
        /// A bare name with no prefix or extension; the .NET runtime adds the platform's usual
        /// prefix and suffix when probing for it.
        /// </summary>
        const string Library = "CppConverter";

        [DllImport(Library)] static extern Converter.Converter* cpp_ConverterConstructGlobal();
        [DllImport(Library)] static extern void cpp_ConverterDeconstruct(Converter.Converter* converter);
        [DllImport(Library)] static extern Converter.ConverterResult cpp_ConverterConvert(string source, string destination);
        [DllImport(Library)] static extern ulong cpp_FileGetPointCount(string path);
        [DllImport(Library)] static extern PointAttributes cpp_FileGetPointAttributes(string path);
        /// <summary>
        /// The progress comes back as a pointer, so reading it needs an unsafe context.
        /// </summary>
        [DllImport(Library)] static extern Converter.ConverterProgressParameters* cpp_getConverterProgress();
        [DllImport(Library)] static extern Converter.ConverterProgressParameters.ParametersSourceFile* cpp_ConverterGetJobPartitionProgress(Converter.ConverterProgressParameters.ParametersSourceFile result, string source);
        /// <summary>
        /// bool returns and parameters use the default marshalling, a four-byte Win32 BOOL, so the
        /// native side must use that width.
        /// </summary>
        [DllImport(Library)] static extern bool getVerboseNetwork();
        [DllImport(Library)] static extern void setVerboseNetwork(bool value);
        [DllImport(Library)] static extern bool equalizePartitionCost();
        [DllImport(Library)] static extern void setEqualizePartitionCost(bool value);
        [DllImport(Library)] static extern bool outputLasLaszip();
        [DllImport(Library)] static extern bool deduplicate();
        [DllImport(Library)] static extern void setDeduplicate(bool value);
    }
}
