using System;

namespace PointStream
{
    /// <summary>
    /// What the points of a LAS/LAZ file carry.
    /// </summary>
    [Flags]
    public enum PointAttributes
    {
        Position = 1,
        GpsTime = 2,
        Rgb = 4,
        Nir = 8,
        Waveform = 16
    }
}
