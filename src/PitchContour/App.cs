/*
 * The application the plug-in creates; its Startup shows the main page.
 */
using System.Windows;

namespace PitchContour
{
    public class App : Application
    {
        public App()
        {
            Startup += Application_Startup;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            RootVisual = new MainPage();
        }
    }
}
