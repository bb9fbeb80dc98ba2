/*
 * Page code-behind whose constructor does nothing but load its markup.
 */
using System.Windows.Controls;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }
}
