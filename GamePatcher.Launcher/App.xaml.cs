using System.Windows;
using GamePatcher.Runtime.Bundles;
using GamePatcher.Runtime.Progress;
using GamePatcher.Launcher.Engine;
using GamePatcher.Launcher.Config;
using GamePatcher.Launcher.ViewModels;
using GamePatcher.Launcher.Progress;

namespace GamePatcher.Launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
