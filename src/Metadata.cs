/*
 * Holds a LAS file's point count and bounding box, read straight from fixed offsets of its public
 * header, and formats them as one line of text.
 */
using System.IO;

namespace Octree
{
    public class Metadata
    {
        public ulong PointCount;
        public double MaxX, MinX, MaxY, MinY, MaxZ, MinZ;

        /// <summary>
        /// Reads the point count and bounding box from the LAS public header of the file at path.
        /// </summary>
        public static Metadata ReadFromLasPath(string path) {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) {
                // Offset 25 is the minor version; 4 or above means LAS 1.4, whose 64-bit point
                // count sits at 247 instead of the 32-bit count at 107.
                reader.BaseStream.Position = 25;
                bool las14 = reader.ReadByte() >= 4;
                reader.BaseStream.Position = las14 ? 247 : 107;
                ulong pointCount = las14 ? reader.ReadUInt64() : reader.ReadUInt32();
                // Bounds start at 179 as max then min per axis; the initializer reads them in that
                // order because C# evaluates it left to right.
                reader.BaseStream.Position = 179;
                return new Metadata {
                    PointCount = pointCount,
                    MaxX = reader.ReadDouble(), MinX = reader.ReadDouble(),
                    MaxY = reader.ReadDouble(), MinY = reader.ReadDouble(),
                    MaxZ = reader.ReadDouble(), MinZ = reader.ReadDouble()
                };
            }
        }

        public override string ToString() {
            return $"Points: {PointCount} Bounds: x [{MinX}, {MaxX}] y [{MinY}, {MaxY}] z [{MinZ}, {MaxZ}]";
        }
    }
}
