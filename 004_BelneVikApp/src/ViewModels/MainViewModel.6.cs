using CommunityToolkit.Mvvm.ComponentModel;
using BelneVik.Core.Vpn;

namespace BelneVik.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Setting HasAuthToken also notifies IsOnboardingVisible and IsAppReady.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOnboardingVisible))]
        [NotifyPropertyChangedFor(nameof(IsAppReady))]
        private bool _hasAuthToken;

        [ObservableProperty]
        private string _deeplinkNote;

        [ObservableProperty]
        private string _hwid;

        [ObservableProperty]
        private string _userAgent;

        [ObservableProperty]
        private string _verOs;

        [ObservableProperty]
        private string _deviceModel;

        [ObservableProperty]
        private int _serviceProtocolVersion;

        /// <summary>
        /// Either engine version changing re-announces EnginesDisplay.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(EnginesDisplay))]
        private string _singBoxVersion;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(EnginesDisplay))]
        private string _xrayVersion;

        [ObservableProperty]
        private bool _isDevicesBusy;

        [ObservableProperty]
        private string _devicesNote;

        [ObservableProperty]
        private string _devicesLimitText;

        [ObservableProperty]
        private bool _isReportFormVisible;

        [ObservableProperty]
        private string _reportProblemText;

        [ObservableProperty]
        private string _reportActivityText;

        [ObservableProperty]
        private bool _isReportSubmitting;

        [ObservableProperty]
        private int _selectedTabIndex;

        [ObservableProperty]
        private bool _isLightTheme;

        [ObservableProperty]
        private bool _isAutostartEnabled;

        [ObservableProperty]
        private bool _isLanBypassEnabled;

        [ObservableProperty]
        private bool _isAutoReconnectOnNetChange;

        [ObservableProperty]
        private bool _isConnectOnLaunchEnabled;

        /// <summary>
        /// Toggling the kill switch also refreshes CanSaveLockdown, IsLockdownActive and
        /// IsLockdownAvailable, even though the lockdown fields stay unchanged.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSaveLockdown))]
        [NotifyPropertyChangedFor(nameof(IsLockdownActive))]
        [NotifyPropertyChangedFor(nameof(IsLockdownAvailable))]
        private bool _isKillSwitchEnabled;

        /// <summary>
        /// IsLockdownDirty and CanSaveLockdown depend on the pending and saved values together, so
        /// both fields must notify them.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLockdownDirty))]
        [NotifyPropertyChangedFor(nameof(CanSaveLockdown))]
        private bool _isLockdownPendingOn;

        /// <summary>
        /// Three computed lockdown properties read this value. Each attribute re-raises that
        /// property's change notice, and dropping one leaves its binding stale.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLockdownDirty))]
        [NotifyPropertyChangedFor(nameof(CanSaveLockdown))]
        [NotifyPropertyChangedFor(nameof(IsLockdownActive))]
        private bool _isLockdownSaved;

        /// <summary>
        /// CanSaveLockdown is re-announced when a save starts and when it ends.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSaveLockdown))]
        private bool _isLockdownSaving;

        /// <summary>
        /// SelectedDnsLabel and both selection flags are refreshed whenever the mode changes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedDnsLabel))]
        [NotifyPropertyChangedFor(nameof(IsCustomDnsSelected))]
        [NotifyPropertyChangedFor(nameof(IsSystemDnsSelected))]
        private DnsMode _selectedDnsMode;

        [ObservableProperty]
        private string _customDnsEndpoint;

        [ObservableProperty]
        private bool _isDnsPickerOpen;
    }
}
