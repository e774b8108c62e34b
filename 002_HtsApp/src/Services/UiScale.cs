/*
 * Process-wide singleton that holds the current text scale factor. Setting Scale raises
 * PropertyChanged only when the value differs, so bindings refresh once per real change.
 */
using System.ComponentModel;

namespace Hts.App.Services;

/// <summary>
/// 文字倍率の現在値を保持し変化を通知する。
/// </summary>
public sealed class UiScale : INotifyPropertyChanged
{
    public static UiScale Instance { get; } = new();

    private double _scale = 1.0;

    private UiScale()
    {
    }

    public double Scale
    {
        get => _scale;
        set
        {
            if (_scale.Equals(value))
                return;

            _scale = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Scale)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
