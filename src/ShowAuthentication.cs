using ArcGIS.Desktop.Framework.Contracts;
using System.Windows;

namespace Beehive
{
    /// <summary>
    /// Opens the authentication window as a modal dialog; only one instance is allowed at a time.
    /// </summary>
    internal class ShowAuthentication : Button
    {
        private Authentication _authentication;
        protected override void OnClick()
        {
            if (_authentication != null)
                return;
            _authentication = new Authentication();
            _authentication.Owner = Application.Current.MainWindow;

            //handle the dialog closed event 
            _authentication.Closed += (o, e) => { _authentication = null; };

            _authentication.ShowDialog();
        }
    }
}
