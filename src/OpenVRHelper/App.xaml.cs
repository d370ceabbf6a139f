using System.Windows;

namespace OpenVRHelper
{
    /// <summary>
    /// WPF's start-up: StartupUri creates MainWindow and shows it.
    /// </summary>
    public partial class App : Application
    {
    }
}
