/*
 * Code-behind for the push code window, binding its XAML content to a new AuthenticationDialogVM.
 */
using ArcGIS.Desktop.Framework.Controls;
using System.Windows;


namespace Beehive
{
    public partial class Authentication : ProWindow
    {
        AuthenticationDialogVM ProWindowVM = new AuthenticationDialogVM();
        public Authentication()
        {
            InitializeComponent();
            DataContext = ProWindowVM;
        }
    }
}
