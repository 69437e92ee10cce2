/*
 * Models one selectable routing-mode card. The constructor takes the key, title, subtitle and
 * geo-data flag for the given mode from RoutingModes, and picks a glyph for it. IsSelected is the
 * only mutable state that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelneVik.Core.Vpn;

namespace BelneVik.App.ViewModels;

/// <summary>Одна карточка выбора режима проброса.</summary>
public sealed partial class RoutingOptionVm : ObservableObject
{
    public RoutingOptionVm(RoutingMode mode)
    {
        Mode = mode;
        Key = RoutingModes.ToKey(mode);
        Title = RoutingModes.DisplayName(mode);
        Subtitle = RoutingModes.Subtitle(mode);
        // Any mode other than BypassRu or WhitelistVpn gets the infinity glyph.
        Glyph = mode switch
        {
            RoutingMode.BypassRu => "≠",
            RoutingMode.WhitelistVpn => "✓",
            _ => "∞",
        };
        // Computed once here, because Mode is fixed after construction.
        RequiresGeoData = RoutingModes.RequiresGeoData(mode);
    }

    public RoutingMode Mode { get; }
    public string Key { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string Glyph { get; }
    public bool RequiresGeoData { get; }

    [ObservableProperty] private bool _isSelected;
}
