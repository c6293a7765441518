// Stand-in for the ArcGIS Pro application: opens the map folder given as its argument as the
// active map, shows one button per button of the add-in's Config.daml and runs its OnClick when
// clicked; on closing, each loaded module is asked CanUnload, and false keeps the window open.
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ArcGISPro
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            MapView.Active = new MapView(new Map(args[0]));
            var buttons = new StackPanel { Margin = new Thickness(10) };
            foreach (var button in FrameworkApplication.CreateButtons())
            {
                buttons.Children.Add(new Button { Content = button.Caption, Command = button, Margin = new Thickness(5) });
            }
            var window = new Window { Title = "ArcGIS Pro", Content = buttons, SizeToContent = SizeToContent.WidthAndHeight };
            window.Closing += (o, e) => e.Cancel = !FrameworkApplication.CanUnloadModules();
            new Application().Run(window);
        }
    }
}
