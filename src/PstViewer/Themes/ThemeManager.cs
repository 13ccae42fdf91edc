/*
 * Switches a WPF application's colors between light and dark by swapping one merged resource
 * dictionary, while Styles.xaml is merged only once. Initialize applies the palette, ensures the
 * styles and records the theme without raising ThemeChanged. SetTheme and Toggle swap only the
 * palette, then raise ThemeChanged.
 */
using System;
using System.Linq;
using System.Windows;

namespace PstViewer.Themes
{
    public static class ThemeManager
    {
        /// <summary>
        /// Marker key written into each palette dictionary created here so it can be found and
        /// removed later.
        /// </summary>
        private const string ColorsDictionaryTag = "ColorsPalette";

        public static AppTheme Current { get; private set; }

        public static event Action<AppTheme> ThemeChanged;

        public static void Initialize(AppTheme startingTheme = AppTheme.Light)
        {
            ApplyPaletteOnly(startingTheme);
            EnsureStylesMerged();
            Current = startingTheme;
        }

        public static void Toggle() => SetTheme(Current == AppTheme.Light ? AppTheme.Dark : AppTheme.Light);

        public static void SetTheme(AppTheme theme)
        {
            // Re-setting the current theme neither reloads resources nor raises ThemeChanged.
            if (theme == Current)
                return;

            ApplyPaletteOnly(theme);
            Current = theme;
            ThemeChanged?.Invoke(theme);
        }

        private static void ApplyPaletteOnly(AppTheme theme)
        {
            var app = System.Windows.Application.Current;
            // With no running Application nothing is merged, though callers still update Current.
            if (app is null)
                return;

            var merged = app.Resources.MergedDictionaries;

            // ToList snapshots the matches first, because the collection cannot change while Where
            // enumerates it.
            foreach (var existing in merged.Where(IsColorDictionary).ToList())
                merged.Remove(existing);

            var source = theme == AppTheme.Dark ? "Themes/Colors.Dark.xaml" : "Themes/Colors.Light.xaml";

            var dictionary = new ResourceDictionary
            {
                Source = new Uri(source, UriKind.Relative)
            };

            dictionary[ColorsDictionaryTag] = true;
            // Index 0 keeps the palette ahead of the appended Styles.xaml; WPF resolves duplicate
            // keys from the last merged dictionary.
            merged.Insert(0, dictionary);
        }

        private static void EnsureStylesMerged()
        {
            var app = System.Windows.Application.Current;
            if (app is null)
                return;

            var merged = app.Resources.MergedDictionaries;

            if (merged.Any(dictionary => IsSource(dictionary, "Themes/Styles.xaml")))
                return;

            merged.Add(new ResourceDictionary
            {
                Source = new Uri("Themes/Styles.xaml", UriKind.Relative)
            });
        }

        private static bool IsColorDictionary(ResourceDictionary dictionary)
        {
            return dictionary.Contains(ColorsDictionaryTag) ||
                   IsSource(dictionary, "Themes/Colors.Light.xaml") ||
                   IsSource(dictionary, "Themes/Colors.Dark.xaml");
        }

        private static bool IsSource(ResourceDictionary dictionary, string relativeSource)
        {
            return dictionary.Source is not null &&
                   dictionary.Source.OriginalString
                       .Replace("\\", "/")
                       .EndsWith(relativeSource, StringComparison.OrdinalIgnoreCase);
        }
    }
}
