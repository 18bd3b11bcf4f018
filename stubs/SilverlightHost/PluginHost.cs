/*
 * Stand-in for the Silverlight plug-in's part, and no more: it creates the App with the xap's
 * source address (first argument; default
 * http://localhost:51188/PitchContour.Web/ClientBin/PitchContour.xap), raises Startup, runs the
 * dispatcher, prints each property change of the page's view models and the items added to their
 * collections, and takes typed lines:
 *   click NAME        the user clicks the button NAME
 *   drop NAME FILE    FILE is dragged over the element NAME and dropped
 *   pick FILE         what the next open-file dialog returns (pick alone: the user cancels)
 *   mic FILE          the WAV file the microphone hears
 *   quit
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using PitchContour;
using PitchContour.FileManager;

namespace SilverlightHost
{
    public class PluginHost
    {
        private readonly Uri source;

        public PluginHost(Uri source)
        {
            this.source = source;
        }

        public App App { get; private set; }

        public static void Main(string[] args)
        {
            PluginHost host = new PluginHost(new Uri(args.Length > 0 ? args[0] : "http://localhost:51188/PitchContour.Web/ClientBin/PitchContour.xap"));
            host.Start();
            bool quit = false;
            new Thread(() =>
            {
                for (string line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
                {
                    string typed = line;
                    Dispatcher.Main.BeginInvoke(() => host.Do(typed));
                }
                Dispatcher.Main.BeginInvoke(() => quit = true);
            }) { IsBackground = true }.Start();
            host.RunUntil(() => quit, TimeSpan.MaxValue);
        }

        public void Start()
        {
            Dispatcher.Main.BeginInvoke(() =>
            {
                App = new App();
                App.Host.Source = source;
                App.RaiseStartup();
                foreach (object viewModel in Elements(App.RootVisual).Select(e => e.DataContext).OfType<INotifyPropertyChanged>().Distinct())
                    Watch(viewModel);
            });
        }

        /// <summary>Runs the dispatcher until done answers true; false when the time runs out.</summary>
        public bool RunUntil(Func<bool> done, TimeSpan timeout)
        {
            return Dispatcher.Main.Run(done, timeout);
        }

        private FrameworkElement Find(string name)
        {
            return Elements(App.RootVisual).FirstOrDefault(e => e.Name == name);
        }

        /// <summary>Carries out one typed line.</summary>
        public void Do(string line)
        {
            string[] words = line.Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "click":
                    ((ButtonBase)Find(rest)).PerformClick();
                    break;
                case "drop":
                    string[] target = rest.Split(' ', 2);
                    Find(target[0]).RaiseDragOver();
                    Find(target[0]).RaiseDrop(new FileInfo(target[1]));
                    break;
                case "pick":
                    OpenFileDialog.NextFile = rest == "" ? null : new FileInfo(rest);
                    break;
                case "mic":
                    AudioCaptureDevice.WavFile = rest;
                    break;
                default:
                    Console.WriteLine("Commands: click NAME, drop NAME FILE, pick FILE, mic FILE, quit");
                    break;
            }
        }

        private static IEnumerable<FrameworkElement> Elements(UIElement element)
        {
            FrameworkElement frameworkElement = element as FrameworkElement;
            if (frameworkElement != null)
                yield return frameworkElement;
            IEnumerable<UIElement> children = element is StackPanel ? ((StackPanel)element).Children
                : element is UserControl ? new[] { ((UserControl)element).Content } : new UIElement[0];
            foreach (UIElement child in children)
                foreach (FrameworkElement descendant in Elements(child))
                    yield return descendant;
        }

        /// <summary>Prints the view model's plain values once, then each change and each added item.</summary>
        private static void Watch(object viewModel)
        {
            foreach (var property in viewModel.GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || p.PropertyType == typeof(string)))
                Console.WriteLine("{0} = {1}", property.Name, Show(property.GetValue(viewModel)));
            ((INotifyPropertyChanged)viewModel).PropertyChanged += (sender, e) =>
                Console.WriteLine("{0} = {1}", e.PropertyName, Show(sender.GetType().GetProperty(e.PropertyName).GetValue(sender)));
            foreach (var property in viewModel.GetType().GetProperties())
            {
                INotifyCollectionChanged collection = property.GetValue(viewModel) as INotifyCollectionChanged;
                if (collection != null)
                    collection.CollectionChanged += (sender, e) =>
                    {
                        foreach (object item in e.NewItems ?? new object[0])
                            Console.WriteLine("{0} + {1}", property.Name, Show(item));
                    };
            }
        }

        private static string Show(object value)
        {
            string text = value is SilverlightFile ? ((SilverlightFile)value).Name
                : value is IEnumerable<int> ? string.Join(" ", (IEnumerable<int>)value)
                : Convert.ToString(value);
            return text.Length > 100 ? text.Substring(0, 100) + " ..." : text;
        }
    }
}
