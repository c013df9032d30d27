/*
 * Plain holders for parts of an HVM record: per-axis TEDS sensor data, calibration check results,
 * an overall note, timestamped meter annotations and edit bands. None of them checks its values.
 * TEDSData starts with three empty axis objects, so axis fields can be set without a null check.
 * The string properties that have an initializer start empty rather than null.
 */
using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    public class TedsAxisInfo
    {
        public bool Valid { get; set; }
        public string Manufacturer { get; set; }
        public string ModelNumber { get; set; }
        public string VersionLetter { get; set; }
        public int VersionNumber { get; set; }
        public string SerialNumber { get; set; }
        public double Sensitivity { get; set; }
    }

    public class TEDSData
    {
        public TedsAxisInfo X_axis { get; set; } = new TedsAxisInfo();
        public TedsAxisInfo Y_axis { get; set; } = new TedsAxisInfo();
        public TedsAxisInfo Z_axis { get; set; } = new TedsAxisInfo();
    }

    public class CalCheckInfo
    {
        public string OrginalString { get; set; } = "";
        public DateTime timestamp { get; set; }
        public double reference { get; set; }
        public double xRms { get; set; }
        public double yRms { get; set; }
        public double zRms { get; set; }
        public CalCheckResult xResult { get; set; }
        public CalCheckResult yResult { get; set; }
        public CalCheckResult zResult { get; set; }
    }

    public class OverallNoteInfo
    {
        public DateTime timeStamp { get; set; }
        public string noteText { get; set; } = "";
    }

    public class MeterAnnotation
    {
        public DateTime timeStamp { get; set; }
        public AnnotationTypes Type { get; set; }
        public string Text { get; set; } = "";

        /// <summary>
        /// Text starts empty and is filled only through Append or by setting it directly.
        /// </summary>
        public MeterAnnotation(DateTime timeStamp, AnnotationTypes type)
        {
            this.timeStamp = timeStamp;
            Type = type;
        }

        /// <summary>
        /// Joins lines with Environment.NewLine, so appending "a" and then "b" gives "a", a line
        /// break, then "b". While Text is still empty the line replaces it, so an empty first line
        /// adds no leading line break before the next one.
        /// </summary>
        public void Append(string line)
        {
            Text = Text.Length == 0 ? line : Text + Environment.NewLine + line;
        }
    }

    public class EditBandData
    {
        public int EditBandType { get; set; }
        public double Offset { get; set; }
        public double Start { get; set; }
        public double Width { get; set; }
        public string Tooltip { get; set; }
    }
}
