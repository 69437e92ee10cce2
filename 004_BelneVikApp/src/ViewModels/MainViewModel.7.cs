using CommunityToolkit.Mvvm.ComponentModel;
using BelneVik.Core.Vpn;

namespace BelneVik.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The generated setter only raises a change for its own property, so these attributes re-raise
    /// SelectedRoutingLabel and NeedsGeoData; without them, bindings to those values stay stale
    /// after a mode change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedRoutingLabel))]
    [NotifyPropertyChangedFor(nameof(NeedsGeoData))]
    private RoutingMode _selectedRoutingMode;

    [ObservableProperty]
    private bool _isRoutingPickerOpen;

    /// <summary>
    /// NeedsGeoData is also notified from _selectedRoutingMode; keep both attributes so it
    /// refreshes whichever of the two inputs changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GeoStatusText))]
    [NotifyPropertyChangedFor(nameof(NeedsGeoData))]
    private bool _isGeoDataPresent;

    [ObservableProperty]
    private string? _lastDiagBundlePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGeoDownloading))]
    private bool _isGeoDownloadInFlight;

    [ObservableProperty]
    private string _geoDownloadStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnectionCheckReport))]
    private string _connectionCheckReport;

    [ObservableProperty]
    private bool _isConnectionCheckRunning;

    [ObservableProperty]
    private string _proxySpeedText;

    [ObservableProperty]
    private string _directSpeedText;

    [ObservableProperty]
    private bool _isSpeedMetricsVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSplitBypassInputValid))]
    private string _splitBypassInput;

    [ObservableProperty]
    private bool _isSplitTunnelPickerOpen;

    /// <summary>
    /// IsConnectSelectedEnabled is also notified from _isSubscriptionBusy; both attributes must
    /// stay so the connect control follows either change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnectSelectedEnabled))]
    private ServerItemVm? _selectedServer;

    [ObservableProperty]
    private string _activeSubscriptionTitle;

    [ObservableProperty]
    private string _subscriptionExpiry;

    [ObservableProperty]
    private string _subscriptionTraffic;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExpiryWarning))]
    private bool _isExpirySoon;

    [ObservableProperty]
    private string _expiryWarningText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnnouncement))]
    private string _activeAnnouncement;

    [ObservableProperty]
    private string _subscriptionNote;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnectSelectedEnabled))]
    private bool _isSubscriptionBusy;

    [ObservableProperty]
    private string _tokenInput;

    [ObservableProperty]
    private string _importUrlInput;

    /// <summary>
    /// CanAddSubscription is re-raised whenever the input text changes to a different value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddSubscription))]
    private string _addSubscriptionInput;

    [ObservableProperty]
    private string _addSubscriptionNote;

    [ObservableProperty]
    private bool _isAddPanelOpen;

    [ObservableProperty]
    private string _toastText;

    [ObservableProperty]
    private string _toastKind;

    [ObservableProperty]
    private bool _toastVisible;
}
