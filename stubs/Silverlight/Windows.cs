/*
 * Stand-in for the Silverlight runtime's System.Windows types that the project calls: the
 * application, dependency objects, elements with drag and drop, message boxes and visual states.
 * Nothing is drawn. Members marked "host only" let the plug-in stand-in deliver input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        /// <summary>The address the xap was loaded from; the host sets it.</summary>
        public Uri Source { get; set; }
    }
}

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class StartupEventArgs : EventArgs
    {
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public SilverlightHost Host { get; } = new SilverlightHost();

        public UIElement RootVisual { get; set; }

        public event StartupEventHandler Startup;

        /// <summary>Host only: the plug-in raises Startup once the application is created.</summary>
        public void RaiseStartup()
        {
            Startup?.Invoke(this, new StartupEventArgs());
        }
    }

    public class DependencyProperty
    {
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty();
        }
    }

    public class PropertyMetadata
    {
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        /// <summary>Raised when SetValue changes a value; bindings listen to it.</summary>
        internal event Action<DependencyProperty> ValueChanged;

        public Dispatcher Dispatcher
        {
            get { return Dispatcher.Main; }
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : null;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            if (Equals(GetValue(dp), value))
                return;
            values[dp] = value;
            ValueChanged?.Invoke(dp);
        }
    }

    public delegate void DragEventHandler(object sender, DragEventArgs e);

    public interface IDataObject
    {
        object GetData(string format);
    }

    public static class DataFormats
    {
        public const string FileDrop = "FileDrop";
    }

    public class DragEventArgs : EventArgs, IDataObject
    {
        private readonly FileInfo[] files;

        internal DragEventArgs(FileInfo[] files)
        {
            this.files = files;
        }

        public IDataObject Data
        {
            get { return files == null ? null : this; }
        }

        object IDataObject.GetData(string format)
        {
            return format == DataFormats.FileDrop ? files : null;
        }
    }

    public class UIElement : DependencyObject
    {
        public double Opacity { get; set; } = 1.0;

        public bool AllowDrop { get; set; }

        public event DragEventHandler DragOver;
        public event DragEventHandler DragLeave;
        public event DragEventHandler Drop;

        /// <summary>Host only: something is dragged over the element.</summary>
        public void RaiseDragOver()
        {
            if (AllowDrop)
                DragOver?.Invoke(this, new DragEventArgs(null));
        }

        /// <summary>Host only: the drag leaves the element.</summary>
        public void RaiseDragLeave()
        {
            if (AllowDrop)
                DragLeave?.Invoke(this, new DragEventArgs(null));
        }

        /// <summary>Host only: files are dropped on the element.</summary>
        public void RaiseDrop(params FileInfo[] files)
        {
            if (AllowDrop)
                Drop?.Invoke(this, new DragEventArgs(files));
        }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }

        public object DataContext { get; set; }
    }

    public static class MessageBox
    {
        /// <summary>Prints the message; there is no window to show it in.</summary>
        public static void Show(string messageBoxText)
        {
            Console.WriteLine("MessageBox: " + messageBoxText);
        }
    }

    public static class VisualStateManager
    {
        /// <summary>Records the state on the control; there are no storyboards to run.</summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            control.VisualState = stateName;
            return true;
        }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    public struct Duration
    {
        public bool HasTimeSpan { get; }

        public TimeSpan TimeSpan { get; }
    }
}
