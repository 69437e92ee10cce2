using CommunityToolkit.Mvvm.ComponentModel;
using BelneVik.Core.Vpn;

namespace BelneVik.App.ViewModels;

/// <summary>Одна карточка выбора DNS.</summary>
public sealed partial class DnsOptionVm : ObservableObject
{
    /// <summary>
    /// Key, Title and Subtitle are fixed here. Only IsSelected changes afterwards and raises change
    /// notifications.
    /// </summary>
    public DnsOptionVm(DnsMode mode)
    {
        Mode = mode;
        Key = DnsModes.ToKey(mode);
        Title = DnsModes.DisplayName(mode);
        Subtitle = DnsModes.Subtitle(mode);
    }

    public DnsMode Mode { get; }
    public string Key { get; }
    public string Title { get; }
    public string Subtitle { get; }

    /// <summary>
    /// The toolkit generates the public IsSelected property from this field.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
