/*
 * The upload control, written in C# as there is no XAML engine. It owns "FileSelectedState". A
 * file is picked with the browse button (OpenFileDialogBoxBehavior on its Click) or dropped on
 * the drop area (DropFilesToUploadBehavior); both behaviours hand the file and its short name to
 * the view model through two-way bindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interactivity;
using ValdeTec;

namespace PitchContour
{
    public class ADefUploadControl : UserControl
    {
        public ADefUploadControl(ADefUploadControlViewModel viewModel)
        {
            DataContext = viewModel;

            Button browse = new Button { Name = "browse" };
            OpenFileDialogBoxBehavior dialog = new OpenFileDialogBoxBehavior { ParentControl = this };
            Bind(dialog, OpenFileDialogBoxBehavior.FileDialogDialogResultProperty, "SelectedFileProperty");
            Bind(dialog, OpenFileDialogBoxBehavior.SelectedFileNameProperty, "SelectedFileNameProperty");
            EventTrigger click = new EventTrigger("Click");
            click.Actions.Add(dialog);
            click.Attach(browse);

            StackPanel dropArea = new StackPanel { Name = "dropArea" };
            DropFilesToUploadBehavior drop = new DropFilesToUploadBehavior { ParentControl = this };
            Bind(drop, DropFilesToUploadBehavior.FileDialogDialogResultProperty, "SelectedFileProperty");
            Bind(drop, DropFilesToUploadBehavior.SelectedFileNameProperty, "SelectedFileNameProperty");
            drop.Attach(dropArea);

            Content = new StackPanel { Children = { browse, dropArea } };
        }

        private void Bind(DependencyObject target, DependencyProperty property, string path)
        {
            BindingOperations.SetBinding(target, property, new Binding(path) { Source = DataContext, Mode = BindingMode.TwoWay });
        }
    }
}
