/*
 * Adapts one catalog tweak for list binding: static text comes straight from the tweak, while IsOn
 * and CanToggle are read live from the controller.
 */
using System.ComponentModel;
using System.Windows;

namespace HostLiveBoost;

/// <summary>One switch row, bending the shared model to what the UI wants to bind to.</summary>
public sealed class TweakVM : INotifyPropertyChanged
{
    public Tweak T { get; }
    public TweakVM(Tweak t) => T = t;

    public string  Id         => T.Id;
    public string  Glyph      => T.Glyph;
    public string  Title      => T.Title;
    public string  Detail     => T.Detail;
    public Visibility LockVisibility => T.Admin ? Visibility.Visible : Visibility.Collapsed;

    public bool IsOn     => Controller.I.Enabled.Contains(T.Id);
    public bool CanToggle => !Controller.I.Busy;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Nothing caches IsOn or CanToggle, so raising change notifications is enough to make bindings
    /// re-read the controller.
    /// </summary>
    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanToggle)));
    }
}
