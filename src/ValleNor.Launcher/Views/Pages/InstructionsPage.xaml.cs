/*
 * Page code-behind with no logic beyond loading its markup in the constructor.
 */
using System.Windows.Controls;
using ValleNor.Launcher.ViewModels;

namespace ValleNor.Launcher.Views.Pages
{
    public partial class InstructionsPage : UserControl
    {
        public InstructionsPage()
        {
            InitializeComponent();
        }
    }
}
