/*
 * Stand-in for Silverlight's System.Windows.Data: just enough binding for a view to join a
 * dependency property to a view-model property that raises PropertyChanged, one way or both.
 */
using System.ComponentModel;
using System.Reflection;

namespace System.Windows.Data
{
    public enum BindingMode
    {
        OneWay, TwoWay
    }

    public class Binding
    {
        public Binding(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        public object Source { get; set; }

        public BindingMode Mode { get; set; }
    }

    public static class BindingOperations
    {
        public static void SetBinding(DependencyObject target, DependencyProperty dp, Binding binding)
        {
            // Source must be set, unlike Silverlight, which falls back to DataContext; an unknown
            // path throws here rather than failing quietly.
            PropertyInfo property = binding.Source.GetType().GetProperty(binding.Path);
            target.SetValue(dp, property.GetValue(binding.Source));

            INotifyPropertyChanged source = binding.Source as INotifyPropertyChanged;
            if (source != null)
                source.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == binding.Path)
                        target.SetValue(dp, property.GetValue(binding.Source));
                };

            if (binding.Mode == BindingMode.TwoWay)
                target.ValueChanged += changed =>
                {
                    if (changed == dp)
                        property.SetValue(binding.Source, target.GetValue(dp));
                };
        }
    }
}
