/*
 * Code-behind for a page whose constructor only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Views.Pages;

public partial class NewsPage : UserControl
{
    public NewsPage()
    {
        InitializeComponent();
    }
}
