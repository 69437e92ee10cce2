/*
 * Holds one split-bypass entry. Its Kind label, "IP" or "Домен", is fixed by whichever factory
 * created it, and the value itself is not validated here.
 */
namespace BelneVik.App.ViewModels;

/// <summary>Домен или IP в списке split-bypass.</summary>
public sealed class SplitBypassEntryVm
{
    private SplitBypassEntryVm(string value, bool isIp)
    {
        Value = value;
        IsIp = isIp;
        Kind = isIp ? "IP" : "Домен";
    }

    public static SplitBypassEntryVm ForDomain(string v) => new(v, isIp: false);
    public static SplitBypassEntryVm ForIp(string v) => new(v, isIp: true);

    public string Value { get; }
    public bool IsIp { get; }
    public string Kind { get; }
}
