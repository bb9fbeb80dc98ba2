/*
 * Code-behind whose constructor only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace ValleNor.Launcher.Views.Controls;

public partial class CharacterCardControl : UserControl
{
    public CharacterCardControl()
    {
        InitializeComponent();
    }
}
