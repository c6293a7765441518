// Stand-in for ArcGIS Pro's ArcGIS.Desktop.Framework: commands, dialogs, the queued worker task and
// the host's part, which reads Config.daml and creates the add-in's modules and buttons.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using ArcGIS.Desktop.Framework.Contracts;

namespace ArcGIS.Desktop.Framework
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }

    public static class FrameworkApplication
    {
        private static readonly Dictionary<string, Module> Modules = new Dictionary<string, Module>();

        /// <summary>
        /// Creates the module declared with this id once and returns it; null if none is declared.
        /// </summary>
        public static Module FindModule(string id)
        {
            lock (Modules)
            {
                if (!Modules.TryGetValue(id, out var module))
                {
                    var declaration = DamlElements(ReadDaml(), "insertModule").FirstOrDefault(x => (string)x.Attribute("id") == id);
                    if (declaration == null)
                    {
                        return null;
                    }
                    module = (Module)Create(declaration);
                    Modules[id] = module;
                }
                return module;
            }
        }

        /// <summary>
        /// The host's part: loads each declared module and creates its buttons with their captions.
        /// </summary>
        public static List<Button> CreateButtons()
        {
            var buttons = new List<Button>();
            foreach (var declaration in DamlElements(ReadDaml(), "insertModule"))
            {
                FindModule((string)declaration.Attribute("id"));
                foreach (var control in DamlElements(declaration, "button").Where(x => x.Attribute("className") != null))
                {
                    var button = (Button)Create(control);
                    button.Caption = (string)control.Attribute("caption");
                    buttons.Add(button);
                }
            }
            return buttons;
        }

        /// <summary>
        /// The host's part on closing: asks each loaded module; false from any keeps the host open.
        /// </summary>
        public static bool CanUnloadModules()
        {
            lock (Modules)
            {
                return Modules.Values.Count(x => !x.CanUnload()) == 0;
            }
        }

        private static XElement ReadDaml()
        {
            return XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml")).Root;
        }

        private static IEnumerable<XElement> DamlElements(XElement parent, string name)
        {
            return parent.Descendants().Where(x => x.Name.LocalName == name);
        }

        private static object Create(XElement declaration)
        {
            var root = declaration.Document.Root;
            var assembly = System.Reflection.Assembly.Load(Path.GetFileNameWithoutExtension((string)root.Attribute("defaultAssembly")));
            var type = assembly.GetType($"{(string)root.Attribute("defaultNamespace")}.{(string)declaration.Attribute("className")}", true);
            return Activator.CreateInstance(type, true);
        }
    }
}

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetProperty<T>(ref T field, T value, Expression<Func<T>> property)
        {
            // Raises PropertyChanged even when the value is unchanged, unlike ArcGIS Pro, which
            // raises it only on a change.
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }
    }

    /// <summary>
    /// The host runs a button as a command whose Execute calls OnClick.
    /// </summary>
    public abstract class Button : ICommand
    {
        public string Caption { get; set; }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            // Always true here; in ArcGIS Pro a button's DAML condition can disable it.
            return true;
        }

        public void Execute(object parameter)
        {
            OnClick();
        }

        protected internal virtual void OnClick()
        {
        }
    }

    public abstract class Module
    {
        protected internal virtual bool CanUnload()
        {
            return true;
        }
    }
}

namespace ArcGIS.Desktop.Framework.Controls
{
    public class ProWindow : System.Windows.Window
    {
    }
}

namespace ArcGIS.Desktop.Framework.Dialogs
{
    public static class MessageBox
    {
        public static void Show(string messageText)
        {
            Show(messageText, string.Empty);
        }

        public static void Show(string messageText, string caption)
        {
            // Writes to the console and returns at once, where ArcGIS Pro shows a modal dialog.
            Console.WriteLine(string.IsNullOrEmpty(caption) ? messageText : $"{caption}: {messageText}");
        }
    }
}

namespace ArcGIS.Desktop.Framework.Threading.Tasks
{
    public static class QueuedTask
    {
        public static Task Run(Action action, TaskCreationOptions creationOptions)
        {
            // Uses the thread pool, so actions can overlap; ArcGIS Pro runs them one at a time on
            // its worker thread.
            return Task.Factory.StartNew(action, CancellationToken.None, creationOptions, TaskScheduler.Default);
        }
    }

    public class ProgressDialog : IDisposable
    {
        private readonly string _message;

        public ProgressDialog(string message, bool delayedShow)
        {
            _message = message;
        }

        public void Show()
        {
            // Only writes the message; ArcGIS Pro shows a progress window, closed on Dispose.
            Console.WriteLine(_message);
        }

        public void Dispose()
        {
        }
    }
}
