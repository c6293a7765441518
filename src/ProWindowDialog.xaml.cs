/*
 * Code-behind for the layer selection window, bound to a LayersDialogVM that reads
 * LayersModule.LayerItems during construction.
 */
using ArcGIS.Desktop.Framework.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Beehive
{
    public partial class ProWindowDialog : ProWindow
    {
        LayersDialogVM ProWindowVM = new LayersDialogVM();
        public ProWindowDialog()
        {
            InitializeComponent();
            DataContext = ProWindowVM;
        }
    }
}
