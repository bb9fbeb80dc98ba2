/*
 * Reusable row control with five dependency properties (caption, value, action text, action note
 * and action command) that hosting markup can bind. Each CLR property is a thin wrapper over
 * GetValue and SetValue, so bindings and styles go through the dependency property system rather
 * than a backing field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValleNor.Launcher.Views.Controls;

public partial class InfoRow : UserControl
{
    /// <summary>
    /// The four string properties default to an empty string, so an unset one reads as empty rather
    /// than null.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(InfoRow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(InfoRow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionTextProperty =
        DependencyProperty.Register(nameof(ActionText), typeof(string), typeof(InfoRow), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionNoteProperty =
        DependencyProperty.Register(nameof(ActionNote), typeof(string), typeof(InfoRow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// No metadata is given, so an unset command defaults to null, which matches the nullable
    /// wrapper below.
    /// </summary>
    public static readonly DependencyProperty ActionCommandProperty =
        DependencyProperty.Register(nameof(ActionCommand), typeof(ICommand), typeof(InfoRow));

    public InfoRow()
    {
        InitializeComponent();
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public string ActionNote
    {
        get => (string)GetValue(ActionNoteProperty);
        set => SetValue(ActionNoteProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }
}
