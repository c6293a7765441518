/*
 * View model for the layer selection window. Its constructor takes the list already placed in
 * LayersModule.LayerItems, so that static must be set before the window is built. OK writes the
 * list and the push code back to LayersModule and closes with a true result. Cancel clears both
 * statics, which the click handler reads as nothing selected.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using RestSharp;
using System.Net.NetworkInformation;
using System.Security.Principal;

namespace Beehive
{
    public class LayersDialogVM : PropertyChangedBase
    {
        private string _gisPushCode;
        public LayersDialogVM()
        {
            // This is the same list object, not a copy, so any change to its items is also seen
            // through LayersModule.LayerItems.
            LayerItems = LayersModule.LayerItems;
        }

        public List<BHLayerItem> LayerItems { get; set; }
        public string GISPushCode
        {
            get => _gisPushCode;
            set
            {
                SetProperty(ref _gisPushCode, value, () => GISPushCode);
            }
        }

        public ICommand CmdOk
        {
            get
            {
                return new RelayCommand(proWindow =>
                {
                    LayersModule.GISPushCode = GISPushCode;
                    LayersModule.LayerItems = LayerItems;
                    (proWindow as ProWindow).DialogResult = true;
                    (proWindow as ProWindow).Close();
                }, () => true);
            }
        }
        public ICommand CmdCancel
        {
            get
            {
                return new RelayCommand(proWindow =>
                {
                    LayersModule.GISPushCode = string.Empty;
                    // A null list is what the click handler takes as a cancelled selection.
                    LayersModule.LayerItems = null;
                    (proWindow as ProWindow).DialogResult = false;
                    (proWindow as ProWindow).Close();
                }, () => true);
            }
        }
    }
}
