/*
 * User control code-behind; its constructor only loads the markup and adds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Views.Controls;

public partial class GameListControl : UserControl
{
    public GameListControl()
    {
        InitializeComponent();
    }
}
