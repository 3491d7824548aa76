/*
 * Declares the value layouts exchanged with the native converter: an opaque converter type used
 * only behind pointers, conversion totals, and progress fractions overall and per source file.
 */
namespace Converter
{
    /// <summary>
    /// The native converter, opaque to C#.
    /// </summary>
    public struct Converter { }

    public struct ConverterResult
    {
        public ulong fileCount;
        public ulong pointCount;
    }

    public struct ConverterProgressParameters
    {
        public double totalCompletion;
        public double estimatedCompletion;

        public struct ParametersSourceFile
        {
            public ulong pointCount;
            public double completion;
        }
    }
}
