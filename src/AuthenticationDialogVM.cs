/*
 * View model for the push code window. OK copies the bound GISPushCode text into the static
 * LayersModule.GISPushCode, and Cancel clears that static. Each command then sets the dialog
 * result and closes the window passed in as the command parameter. The caller reads the static
 * only after a true dialog result, so a cancelled dialog yields an empty code.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Controls;
using System.Windows;
using System.Windows.Input;

namespace Beehive
{
    public class AuthenticationDialogVM : PropertyChangedBase
    {
        private string _gisPushCode;
        public AuthenticationDialogVM()
        {

        }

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
                // A new RelayCommand is built on every get. Its parameter is expected to be the
                // hosting ProWindow, which it casts and closes.
                return new RelayCommand(proWindow =>
                {
                    LayersModule.GISPushCode = GISPushCode;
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
                    (proWindow as ProWindow).DialogResult = false;
                    (proWindow as ProWindow).Close();
                }, () => true);
            }
        }
    }
}
