/*
 * Holds the text commands sent to the filter wheel. Those with placeholders are filled by
 * string.Format in the controller before they are written to the port.
 */
namespace Jalrobex.FilterWheels.IFW
{
    internal static class Commands
    {
        internal const string EnterSerial = "WSxxxx";
        internal const string GoToPosition = "WGxxx{0}";
        internal const string HomeWheel = "WHxxxx";
        internal const string GetCurrentFilter = "WFxxxx";
        internal const string GetCurrentWheel = "WIxxxx";
        internal const string ExitSerial = "WExxxx";
        internal const string ReportNames = "WRxxxx";
        internal const string SetFilterNames = "WLxxx{0}*";
        /// <summary>
        /// The two placeholders take the clockwise and counterclockwise centering offsets, each
        /// zero-padded to two digits by SetCenteringOffsets.
        /// </summary>
        internal const string CenterWheel = "WC{0}{1}";
        internal const string GetSerialNumber = "WNxxxx";
        internal const string GetVersion = "WVxxxx";
        internal const string TurnOffDisplay = "WVxxxn";
        internal const string GetCenteringOffsets = "WC0000";
    }
}
