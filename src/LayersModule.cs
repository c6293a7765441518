using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace Beehive
{
    /// <summary>
    /// Add-in module whose static properties carry dialog results back to Button1 between the
    /// windows and the button handler.
    /// </summary>
    internal class LayersModule : Module
    {
        private static LayersModule _this = null;

        /// <summary>
        /// Retrieve the singleton instance to this module here
        /// </summary>
        public static LayersModule Current
        {
            get
            {
                // The id must match the module id declared for the add-in, or FindModule finds
                // nothing.
                return _this ?? (_this = (LayersModule)FrameworkApplication.FindModule("Beehive_Module"));
            }
        }
        /// <summary>
        /// Shared across the whole session; each dialog's OK or Cancel overwrites it.
        /// </summary>
        public static string GISPushCode { get; set; }
        public static List<BHLayerItem> LayerItems { get; set; }


        #region Overrides
        /// <summary>
        /// Called by Framework when ArcGIS Pro is closing
        /// </summary>
        /// <returns>False to prevent Pro from closing, otherwise True</returns>
        protected override bool CanUnload()
        {
            //return false to ~cancel~ Application close
            return true;
        }

        #endregion Overrides

    }

}
