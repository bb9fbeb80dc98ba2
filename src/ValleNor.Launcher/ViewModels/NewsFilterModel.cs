/*
 * Holds one news filter option: a fixed key and label plus an active flag that raises
 * PropertyChanged when it flips, so bound views update.
 */
using System.ComponentModel;

namespace ValleNor.Launcher.ViewModels;

public sealed class NewsFilterModel : INotifyPropertyChanged
{
    private bool _isActive;

    public NewsFilterModel(string key, string label, bool isActive = false)
    {
        Key = key;
        Label = label;
        // Setting the field instead of the property raises no change event during construction.
        _isActive = isActive;
    }

    public string Key { get; }
    public string Label { get; }
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Returning early on an unchanged value keeps repeated assignments from firing
            // PropertyChanged.
            if (_isActive == value) return;
            _isActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
