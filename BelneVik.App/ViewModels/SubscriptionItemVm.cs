/*
 * Display model for one subscription group. The constructor derives the title, source host,
 * announcement, expiry date and traffic text from a Subscription, and takes the last refresh error
 * from its meta record. The Has* flags let the view hide empty parts. ToggleExpandCommand flips
 * IsExpanded, while the caller fills the Servers collection.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelneVik.Core.Subscription;

namespace BelneVik.App.ViewModels;

public sealed partial class SubscriptionItemVm : ObservableObject
{
    public ObservableCollection<ServerItemVm> Servers { get; } = new();

    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isActive;

    public SubscriptionItemVm(Core.Subscription.Subscription sub, SubscriptionMetaStore.Meta meta)
    {
        SourceUrl = sub.SourceUrl;
        IsBelneVik = sub.IsBelneVikSubscription;
        ServerCount = sub.Profiles.Count;

        // A URL that does not parse as absolute uses the fallback "подписка" as the source label,
        // and as the title when no title is set.
        var host = Uri.TryCreate(sub.SourceUrl, UriKind.Absolute, out var u) ? u.Host : "подписка";
        Title = string.IsNullOrWhiteSpace(sub.Title) ? host : sub.Title.Trim();
        SourceLabel = host;
        Announcement = string.IsNullOrWhiteSpace(sub.Announce) ? string.Empty : sub.Announce.Trim();

        // The Unix-seconds timestamp is shown in local time as day, abbreviated Russian month and
        // year; with no timestamp the text stays empty and HasExpiry is false.
        Expiry = sub.ExpireAtEpochSeconds is { } ts
            ? DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("d MMM yyyy", new System.Globalization.CultureInfo("ru-RU"))
            : string.Empty;

        // With a positive total the text reads "used / total"; a zero or missing total shows only
        // the used amount; no used value leaves it empty.
        Traffic = sub.UsedBytes is { } used
            ? (sub.TotalBytes is { } total && total > 0
                ? $"{Fmt(used)} / {Fmt(total)}"
                : Fmt(used))
            : string.Empty;

        LastRefreshError = meta.LastRefreshError;
        ToggleExpandCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    public string SourceUrl { get; }
    public string Title { get; }
    public string SourceLabel { get; }
    public string Announcement { get; }
    public string Expiry { get; }
    public string Traffic { get; }
    public int ServerCount { get; }
    public bool IsBelneVik { get; }
    public string? LastRefreshError { get; }
    public bool HasError => !string.IsNullOrEmpty(LastRefreshError);
    public bool HasExpiry => !string.IsNullOrEmpty(Expiry);
    public bool HasTraffic => !string.IsNullOrEmpty(Traffic);
    public bool HasAnnouncement => !string.IsNullOrEmpty(Announcement);
    public string ExpiryLabel => HasExpiry ? $"до {Expiry}" : string.Empty;

    public IRelayCommand ToggleExpandCommand { get; }

    private static string Fmt(long bytes)
    {
        // Zero or negative sizes print "0 Б".
        if (bytes <= 0) return "0 Б";
        string[] units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        double v = bytes;
        var i = 0;
        // Divides by 1024 until the value drops below 1024 or the unit reaches "ТБ"; for example,
        // 1536 bytes gives 1.5 КБ, while values under 1024 print the exact byte count.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} {units[i]}" : $"{v:0.##} {units[i]}";
    }
}
