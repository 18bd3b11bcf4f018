/*
 * Stand-in for Silverlight's System.Windows.Controls: the controls the views are built from,
 * the open-file dialog and the media element. Nothing is drawn or played.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public object DefaultStyleKey { get; set; }

        /// <summary>The state VisualStateManager.GoToState last put the control into.</summary>
        public string VisualState { get; internal set; }
    }

    public class ContentControl : Control
    {
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
    }

    public class StackPanel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Button : Primitives.ButtonBase
    {
    }

    public class OpenFileDialog
    {
        /// <summary>Host only: the file the next dialog returns; null means the user cancels.</summary>
        public static FileInfo NextFile { get; set; }

        public string Filter { get; set; }

        public FileInfo File { get; private set; }

        public bool? ShowDialog()
        {
            File = NextFile;
            NextFile = null;
            return File != null;
        }
    }

    public class MediaElement : FrameworkElement
    {
        public Uri Source { get; set; }

        /// <summary>What Play would have played.</summary>
        public Uri Played { get; private set; }

        public void Play()
        {
            Played = Source;
            Console.WriteLine("{0} plays {1}", Name, Source);
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public ICommand Command { get; set; }

        public event EventHandler Click;

        /// <summary>Host only: the user clicks the button.</summary>
        public void PerformClick()
        {
            OnClick();
        }

        protected virtual void OnClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            if (Command != null && Command.CanExecute(null))
                Command.Execute(null);
        }
    }

    public class ToggleButton : ButtonBase
    {
        public bool? IsChecked { get; set; } = false;

        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }
}
