/*
 * A ToggleButton whose DefaultStyleKey makes Silverlight apply a default style keyed to Microphone
 * instead of ToggleButton's.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PitchContour.Controls
{
    /// <summary>
    /// Turns ToggleButton into Microphone
    /// </summary>
    public class Microphone : ToggleButton
    {

        public Microphone()
        {
            DefaultStyleKey = typeof(Microphone);
        }
    }
}
