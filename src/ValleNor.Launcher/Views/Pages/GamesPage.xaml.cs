/*
 * Code-behind for a page control; its constructor only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using ValleNor.Launcher.Models;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Views.Pages
{
    public partial class GamesPage : UserControl
    {
        public GamesPage()
        {
            InitializeComponent();
        }
    }
}
