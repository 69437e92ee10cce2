using System.Windows;
using System.Windows.Media;

namespace BelneVik.App.Theme;

/// <summary>
/// Цвета окна: кисти в ресурсах приложения, на которые окно ссылается через DynamicResource.
/// <see cref="Apply"/> подменяет их все разом.
/// </summary>
public static class ThemeManager
{
    private static readonly (string Key, string Dark, string Light)[] Palette =
    [
        ("WindowBrush", "#16181D", "#F4F5F7"),
        ("SurfaceBrush", "#21242B", "#FFFFFF"),
        ("TextBrush", "#ECEEF2", "#1B1E24"),
        ("MutedTextBrush", "#9AA1AD", "#5E6673"),
        ("AccentBrush", "#3D8BFD", "#1F6FEB"),
        ("BorderBrush", "#343842", "#D6D9DE"),
        ("SuccessBrush", "#3FB950", "#1A7F37"),
        ("ErrorBrush", "#F85149", "#CF222E"),
    ];

    public static bool IsLight { get; private set; }

    public static void Apply(bool light)
    {
        IsLight = light;
        // Application.Current must exist, so this can run only after the WPF application has been
        // created.
        var resources = Application.Current.Resources;
        foreach (var (key, dark, lightColor) in Palette)
        {
            // ConvertFromString throws on a malformed entry, so every Palette value must be a
            // valid color string.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(light ? lightColor : dark));
            // A frozen brush is read-only and can be shared across threads. Replacing the resource
            // entry, rather than changing a brush, is what updates DynamicResource references.
            brush.Freeze();
            resources[key] = brush;
        }
    }
}
