// Stand-in for the native point-cloud converter library that ConverterCLI drives through P/Invoke
// (src/CppConverter.Native.cs). The real converter can't be had here: this one "converts" by
// copying each LAS/LAZ file of the source folder into the destination folder, and reads point
// counts and attributes from the files' LAS headers. Built by src/ConverterCLI.csproj.
#include <algorithm>
#include <cctype>
#include <cstdint>
#include <cstdio>
#include <cstring>
#include <filesystem>
#include <fstream>
#include <string>
#include <utility>
#include <vector>

namespace fs = std::filesystem;

struct ConverterResult { uint64_t fileCount; uint64_t pointCount; };
struct ParametersSourceFile { uint64_t pointCount; double completion; };
struct ConverterProgressParameters { double totalCompletion; double estimatedCompletion; };

struct Converter {
    int outputLasLaszip = 1;
    int verboseNetwork = 0, equalizePartitionCost = 0, deduplicate = 0;
    ConverterProgressParameters progress{};
    std::vector<std::pair<std::string, ParametersSourceFile>> job; // the last job's source files
    ParametersSourceFile partition{};                               // what GetJobPartitionProgress points at
};

static Converter* global = nullptr;

// Reads the LAS public header of path; false when the file does not start with "LASF".
static bool readHeader(const char* path, unsigned char (&header)[375]) {
    std::memset(header, 0, sizeof header);
    std::ifstream(path, std::ios::binary).read(reinterpret_cast<char*>(header), sizeof header);
    return std::memcmp(header, "LASF", 4) == 0;
}

extern "C" {

Converter* cpp_ConverterConstructGlobal() {
    if (!global) global = new Converter();
    return global;
}

void cpp_ConverterDeconstruct(Converter* converter) {
    if (converter == global) global = nullptr;
    delete converter;
}

uint64_t cpp_FileGetPointCount(const char* path) {
    unsigned char header[375];
    if (!readHeader(path, header)) return 0;
    uint64_t count = 0;
    if (header[25] >= 4) std::memcpy(&count, header + 247, 8);
    else std::memcpy(&count, header + 107, 4);
    return count;
}

uint32_t cpp_FileGetPointAttributes(const char* path) {
    unsigned char header[375];
    if (!readHeader(path, header)) return 0;
    int format = header[104] & 0x3F;
    auto in = [format](std::initializer_list<int> formats) { return std::find(formats.begin(), formats.end(), format) != formats.end(); };
    uint32_t attributes = 1; // Position
    if (in({1, 3, 4, 5, 6, 7, 8, 9, 10})) attributes |= 2; // GpsTime
    if (in({2, 3, 5, 7, 8, 10})) attributes |= 4;          // Rgb
    if (in({8, 10})) attributes |= 8;                      // Nir
    if (in({4, 5, 9, 10})) attributes |= 16;               // Waveform
    return attributes;
}

ConverterResult cpp_ConverterConvert(const char* source, const char* destination) {
    Converter* converter = cpp_ConverterConstructGlobal();
    ConverterResult result{};
    std::error_code error;
    converter->job.clear();
    converter->progress = {};
    for (const fs::directory_entry& entry : fs::directory_iterator(source, error)) {
        std::string extension = entry.path().extension().string();
        std::transform(extension.begin(), extension.end(), extension.begin(), [](unsigned char c) { return std::tolower(c); });
        if (!entry.is_regular_file() || (extension != ".las" && extension != ".laz")) continue;
        uint64_t pointCount = cpp_FileGetPointCount(entry.path().c_str());
        converter->job.push_back({entry.path().string(), {pointCount, 0}});
        result.pointCount += pointCount;
    }
    result.fileCount = converter->job.size();
    fs::create_directories(destination, error);

    uint64_t filesDone = 0, pointsDone = 0;
    for (auto& [path, file] : converter->job) {
        fs::copy_file(path, fs::path(destination) / fs::path(path).filename(), fs::copy_options::overwrite_existing, error);
        file.completion = 1;
        pointsDone += file.pointCount;
        converter->progress.totalCompletion = double(++filesDone) / result.fileCount;
        converter->progress.estimatedCompletion = result.pointCount ? double(pointsDone) / result.pointCount : converter->progress.totalCompletion;
        if (converter->verboseNetwork) {
            std::printf("Converted %s (%llu points)\n", path.c_str(), (unsigned long long)file.pointCount);
            std::fflush(stdout);
        }
    }
    if (converter->job.empty()) converter->progress = {1, 1};
    return result;
}

ConverterProgressParameters* cpp_getConverterProgress() { return &cpp_ConverterConstructGlobal()->progress; }

ParametersSourceFile* cpp_ConverterGetJobPartitionProgress(ParametersSourceFile result, const char* source) {
    Converter* converter = cpp_ConverterConstructGlobal();
    converter->partition = result;
    for (const auto& [path, file] : converter->job)
        if (path == source) converter->partition = file;
    return &converter->partition;
}

int getVerboseNetwork() { return cpp_ConverterConstructGlobal()->verboseNetwork; }
void setVerboseNetwork(int value) { cpp_ConverterConstructGlobal()->verboseNetwork = value; }
int equalizePartitionCost() { return cpp_ConverterConstructGlobal()->equalizePartitionCost; }
void setEqualizePartitionCost(int value) { cpp_ConverterConstructGlobal()->equalizePartitionCost = value; }
int outputLasLaszip() { return cpp_ConverterConstructGlobal()->outputLasLaszip; }
int deduplicate() { return cpp_ConverterConstructGlobal()->deduplicate; }
void setDeduplicate(int value) { cpp_ConverterConstructGlobal()->deduplicate = value; }

}
