using BelneVik.Core.Lk;

namespace BelneVik.App.ViewModels;

/// <summary>Одна строка списка устройств аккаунта.</summary>
public sealed class DeviceItemVm
{
    public DeviceItemVm(DeviceDto device, string selfHwid)
    {
        Hwid = device.Hwid;
        IsThisDevice = string.Equals(device.Hwid, selfHwid, StringComparison.OrdinalIgnoreCase);
        Platform = device.Platform ?? string.Empty;
        OsVersion = device.OsVersion ?? string.Empty;
        DeviceModel = device.DeviceModel ?? string.Empty;
        UserAgent = device.UserAgent ?? string.Empty;
        // The backend sends RFC 3339; anything else is shown as it came.
        LastSeen = DateTimeOffset.TryParse(device.UpdatedAt ?? device.CreatedAt, out var at)
            ? at.ToLocalTime().ToString("d MMM yyyy, HH:mm", new System.Globalization.CultureInfo("ru-RU"))
            : device.UpdatedAt ?? device.CreatedAt ?? string.Empty;
    }

    public string Hwid { get; }

    /// <summary>Первые 8 символов HWID — для подписи и журнала.</summary>
    public string ShortHwid => Hwid.Length > 8 ? Hwid[..8] + "…" : Hwid;

    public bool IsThisDevice { get; }
    public string Platform { get; }
    public string OsVersion { get; }
    public string DeviceModel { get; }
    public string UserAgent { get; }
    public string LastSeen { get; }

    /// <summary>Модель, иначе платформа, иначе HWID.</summary>
    public string Title => !string.IsNullOrWhiteSpace(DeviceModel) ? DeviceModel
        : !string.IsNullOrWhiteSpace(Platform) ? Platform : ShortHwid;
}
