/*
 * Per-interval HVM readings. H1IntervalData holds a timestamp with rms and peak values for X, Y, Z
 * and their sum. H2IntervalData adds vdv, min, max and raw values, per-band lists, and overload
 * and underrange flags for each axis. H2ObaBin repeats the rms and peak set for one band, without
 * a timestamp.
 */
using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public class H1IntervalData
    {
        public DateTime TimeStamp { get; set; }
        public float RmsX { get; set; }
        public float RmsY { get; set; }
        public float RmsZ { get; set; }
        public float RmsSum { get; set; }
        public float PeakX { get; set; }
        public float PeakY { get; set; }
        public float PeakZ { get; set; }
        public float PeakSum { get; set; }
    }

    /// <summary>
    /// Derives from H1IntervalData so it can sit in HvmRecord.HVMSampleData;
    /// HvmRecord.LimitRmsAndPeak clamps only the inherited rms and peak values.
    /// </summary>
    public class H2IntervalData : H1IntervalData
    {
        public float vdvX { get; set; }
        public float vdvY { get; set; }
        public float vdvZ { get; set; }
        public float minX { get; set; }
        public float minY { get; set; }
        public float minZ { get; set; }
        public float minSum { get; set; }
        public float maxX { get; set; }
        public float maxY { get; set; }
        public float maxZ { get; set; }
        public float maxSum { get; set; }
        public float RawX { get; set; }
        public float RawY { get; set; }
        public float RawZ { get; set; }
        public float RawSum { get; set; }
        /// <summary>
        /// Both band lists start empty rather than null.
        /// </summary>
        public List<H2ObaBin> FullOba { get; set; } = new List<H2ObaBin>();
        public List<H2ObaBin> ThirdOba { get; set; } = new List<H2ObaBin>();
        public bool OverloadX { get; set; }
        public bool OverloadY { get; set; }
        public bool OverloadZ { get; set; }
        public bool UnderrangeX { get; set; }
        public bool UnderrangeY { get; set; }
        public bool UnderrangeZ { get; set; }
    }

    /// <summary>
    /// One entry of FullOba or ThirdOba.
    /// </summary>
    public class H2ObaBin
    {
        public float RmsX { get; set; }
        public float RmsY { get; set; }
        public float RmsZ { get; set; }
        public float RmsSum { get; set; }
        public float PeakX { get; set; }
        public float PeakY { get; set; }
        public float PeakZ { get; set; }
        public float PeakSum { get; set; }
    }
}
