using Teigha.Core;
using Teigha.TD;

namespace Contracts.Data
{
    /// <summary>
    /// The value written to the drawing's frame system variables; Unknown leaves the drawing's own.
    /// </summary>
    public enum CADPublishFrameSetting
    {
        Unknown = -1,
    }

    public class CADPlotDeviceInfo
    {
        public string DeviceName;
        public string MediaName;
    }

    /// <summary>
    /// Paper size and margins, in millimetres.
    /// </summary>
    public class CADPageParams
    {
        public double PaperWidth;
        public double PaperHeight;
        public double LeftMargin;
        public double RightMargin;
        public double TopMargin;
        public double BottomMargin;
    }

    /// <summary>
    /// How a layout is published to PDF: through a plot device when PlotDeviceInfo is given,
    /// else on a page of PageParams.
    /// </summary>
    public class CADPublishSettings
    {
        public CADPublishFrameSetting OLEFrame = CADPublishFrameSetting.Unknown;
        public CADPublishFrameSetting ImageFrame = CADPublishFrameSetting.Unknown;
        public ushort ImagesDPI;
        public ushort GeometryDPI;
        public ushort HatchDPI;
        public bool UseDCTCompression;
        public PDFExportParams.PDFExportFlags ExportFlags;
        public PDFExportParams.ExportHatchesType SolidHatchesType;
        public PDFExportParams.ExportHatchesType GradientHatchesType;
        public PDFExportParams.ExportHatchesType OtherHatchesType;
        public TeighaPlotRotation PlotRotation;
        public bool KeepUnloadedXrefs;
        public CADPlotDeviceInfo PlotDeviceInfo;
        public CADPageParams PageParams;
    }
}
