using System.Windows;

namespace ValleNor.Launcher;

/// <summary>The launcher application; its resources and start window are declared in App.xaml.</summary>
public partial class App : Application
{
}
