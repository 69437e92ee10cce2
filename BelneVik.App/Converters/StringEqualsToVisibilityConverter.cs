using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace BelneVik.App.Converters
{
    /// <summary>
    /// Converts a string value into Visibility based on whether it matches
    /// one of the comma-separated tokens in ConverterParameter.
    /// E.g. ThemeCode="space" ConverterParameter="lake,space,aurora" → Visible
    /// </summary>
    public sealed class StringEqualsToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null becomes empty, and empty never matches because blank tokens are dropped, so
            // null is always Collapsed.
            string current = value as string ?? string.Empty;
            string expected = parameter as string ?? string.Empty;
            // Tokens are trimmed, so "lake, space" matches "SPACE".
            var tokens = expected.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return tokens.Any(w => string.Equals(w, current, StringComparison.OrdinalIgnoreCase))
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public sealed class StringNotEmptyToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Attached-property helper for per-element letter-spacing (tracking).</summary>
    public static class TextSpacing
    {
        /// <summary>
        /// The default of 0 means tracking is off and the text is left unspaced.
        /// </summary>
        public static readonly DependencyProperty TrackingProperty =
            DependencyProperty.RegisterAttached("Tracking", typeof(double), typeof(TextSpacing),
                new PropertyMetadata(0.0, OnTrackingChanged));

        /// <summary>
        /// This character also serves as the marker. On every reapply, any U+2009 in the text is
        /// stripped, including one that came from the source string.
        /// </summary>
        private const char Separator = '\u2009'; // thin space substitute

        private static readonly System.ComponentModel.DependencyPropertyDescriptor TextDescriptor =
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                System.Windows.Controls.TextBlock.TextProperty, typeof(System.Windows.Controls.TextBlock));

        public static double GetTracking(DependencyObject obj) => (double)obj.GetValue(TrackingProperty);
        public static void SetTracking(DependencyObject obj, double value) => obj.SetValue(TrackingProperty, value);

        private static void OnTrackingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not System.Windows.Controls.TextBlock tb) return;
            // Hook/unhook the Text content handler only while tracking is active.
            // Removing before adding means repeated tracking changes never attach the handler
            // twice.
            TextDescriptor.RemoveValueChanged(tb, OnTextChanged);
            tb.Loaded -= OnLoaded;
            tb.Unloaded -= OnUnloaded;
            if (e.NewValue is double td && td > 0.0)
            {
                TextDescriptor.AddValueChanged(tb, OnTextChanged);
                // The descriptor holds the text block strongly, so the handler is dropped while
                // the block is out of the tree and attached again when it loads.
                tb.Loaded += OnLoaded;
                tb.Unloaded += OnUnloaded;
            }
            // Runs even when tracking falls to 0, so separators added earlier are stripped.
            ApplyTracking(tb);
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            TextDescriptor.RemoveValueChanged(sender, OnTextChanged);
            TextDescriptor.AddValueChanged(sender, OnTextChanged);
            // Text set while the block was unloaded is spaced now.
            ApplyTracking((System.Windows.Controls.TextBlock)sender);
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
            => TextDescriptor.RemoveValueChanged(sender, OnTextChanged);

        private static void OnTextChanged(object? sender, EventArgs e)
        {
            if (sender is System.Windows.Controls.TextBlock tb) ApplyTracking(tb);
        }

        private static void ApplyTracking(System.Windows.Controls.TextBlock tb)
        {
            double tracking = GetTracking(tb);
            string raw = tb.Text ?? string.Empty;
            // Strip previously-inserted separators before re-applying.
            string cleaned = raw.Replace(Separator.ToString(), string.Empty);
            // A string shorter than two characters has no gap to space.
            if (tracking <= 0 || cleaned.Length < 2)
            {
                // SetCurrentValue keeps a binding on Text in place.
                if (raw != cleaned) tb.SetCurrentValue(System.Windows.Controls.TextBlock.TextProperty, cleaned); // restore clean string
                return;
            }
            // WPF has no native letter-spacing. Approximate: insert thin-space
            // separators between characters, one per 0.2 of tracking.
            int repeats = Math.Max(1, (int)Math.Round(tracking / 0.2));
            string spaced = string.Join(
                new string(Separator, repeats),
                cleaned.ToCharArray());
            // Setting Text re-enters through OnTextChanged. The cleaned text is unchanged, so
            // spaced equals raw and the recursion stops.
            if (raw != spaced) tb.SetCurrentValue(System.Windows.Controls.TextBlock.TextProperty, spaced);
        }
    }
}
