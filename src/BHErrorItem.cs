using System.Linq;

namespace Beehive
{
    /// <summary>
    /// Categorizes errors encountered during Beehive operations for structured error handling.
    /// </summary>
    public enum BHErrorType
    {
        /// <summary>
        /// Indicates an error originating from within ArcGIS Pro.
        /// </summary>
        ArcGisPro,
        /// <summary>
        /// Indicates an error originating from the Beehive GIS Push service.
        /// </summary>
        Beehive
    }

    /// <summary>
    /// One failed layer, listed in the result message with its name and message; a Beehive type
    /// also adds the support contact line.
    /// </summary>
    public class BHErrorItem
    {
        public string LayerName { get; set; }
        public BHErrorType ErrorType { get; set; }
        public string ErrorMessage { get; set; }
    }
}
