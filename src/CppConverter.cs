/*
 * Keeps a pointer to a converter object from cpp_ConverterConstructGlobal and exposes its
 * settings, conversion and progress data to managed code. Properties and methods pass straight
 * through to the cpp_ and getter/setter functions. Progress is read through a pointer and copied
 * out as a structure, and two helpers each return one field of it. The pointer is released once
 * through the IDisposable pattern, by Dispose or the finalizer.
 */
using CLI;
using System;
using System.Collections.Concurrent;
using Octree;
using PointStream;

namespace ConverterCLI
{
    public unsafe partial class CppConverter : IDisposable
    {
        // Wrapper for the underlying C++ converter object
        unsafe private Converter.Converter* _converter;

        public bool VerboseNetwork {
            get { return getVerboseNetwork(); }
            set { setVerboseNetwork(value); }
        }
        public bool EqualizePartitionCost { get => equalizePartitionCost(); set => setEqualizePartitionCost(value); }
        /// <summary>
        /// Reads come from outputLasLaszip(). Setting false throws and setting true does nothing,
        /// so this property never changes the mode.
        /// </summary>
        public bool OutputLasLaszip { get => outputLasLaszip(); set {
                if (!value) {
                    throw new Exception("Mode cannot be false. Instead, create a new converter with this set to true");
                }
            }
        }

        public bool Deduplicate { get => deduplicate(); set => setDeduplicate(value); }

        public CppConverter() {
            _converter = cpp_ConverterConstructGlobal();
        }

        public Converter.ConverterResult Convert(string source, string destination) {
            return cpp_ConverterConvert(source, destination);
        }

        public ulong getPointCountDataSource(string path) {
            return cpp_FileGetPointCount(path);
        }

        public PointAttributes getPointAttributesDataSource(string path) {
            return cpp_FileGetPointAttributes(path);
        }

        public Converter.ConverterProgressParameters getConverterProgress() {
            unsafe {
                // Dereferencing copies the structure, so the caller gets a snapshot that later
                // progress does not update.
                Converter.ConverterProgressParameters* unmanagedPointer = cpp_getConverterProgress();
                return *unmanagedPointer;
            }
        }

        public Converter.ConverterProgressParameters.ParametersSourceFile getJobPartitionProgress(Converter.ConverterProgressParameters.ParametersSourceFile result, string source) {
            unsafe
            {
                // The returned value is likewise a copy of the structure the pointer refers to at
                // this moment.
                Converter.ConverterProgressParameters.ParametersSourceFile* unmanagedPointer = cpp_ConverterGetJobPartitionProgress(result, source);
                return *unmanagedPointer;
            }
        }

        public double getTotalConversionProgress() {
            unsafe
            {
                // Each call takes a fresh snapshot. To read both completion figures from one
                // moment, pass a single snapshot to the overloads below.
                return getTotalConversionProgress(*cpp_getConverterProgress());
            }
        }

        public double getWeightedConversionProgress() {
            unsafe
            {
                return getWeightedConversionProgress(*cpp_getConverterProgress());
            }
        }

        public double getTotalConversionProgress(Converter.ConverterProgressParameters progressParameters) {
            return progressParameters.totalCompletion;
        }

        public double getWeightedConversionProgress(Converter.ConverterProgressParameters progressParameters) {
            return progressParameters.estimatedCompletion;
        }


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the first call, from Dispose or the finalizer, releases the pointer. Because
        /// disposedValue is then set, later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                cpp_ConverterDeconstruct(_converter);
                disposedValue = true;
            }
        }

        ~CppConverter() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            // Stops the finalizer from running again after an explicit Dispose.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
