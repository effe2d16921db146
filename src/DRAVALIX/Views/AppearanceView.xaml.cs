/*
 * Lets the user restyle the app by picking background and border brushes through a modal
 * ColorPickerWindow, and by swapping the theme ResourceDictionary in the application's merged
 * dictionaries. A theme dictionary is found as the first merged dictionary whose Source starts
 * with "Themes/" and does not end with "Icons.xaml". ChangeTheme and GetCurrentThemeIndex share
 * this rule. The chosen theme file is also stored in MainWindow settings.
 */
using DRAVALIX.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DRAVALIX.Views;

public partial class AppearanceView : UserControl
{
    public AppearanceView(AppearanceViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;

        // Setting SelectedIndex here raises SelectionChanged before the control is loaded. The
        // IsLoaded guard in that handler keeps this from reapplying the theme or writing settings.
        ThemeComboBox.SelectedIndex = GetCurrentThemeIndex();
    }

    private void BackgroundColorButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is not AppearanceViewModel viewModel)
            return;

        var picker = new ColorPickerWindow
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog returns bool?, and only true counts, so cancelling or closing the picker
        // leaves the brush unchanged.
        if (picker.ShowDialog() == true &&
            picker.SelectedBrush is not null)
        {
            viewModel.BackgroundBrush = picker.SelectedBrush;
        }
    }

    private void BorderColorButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is not AppearanceViewModel viewModel)
            return;

        var picker = new ColorPickerWindow
        {
            Owner = Window.GetWindow(this)
        };

        if (picker.ShowDialog() == true &&
            picker.SelectedBrush is not null)
        {
            viewModel.BorderBrush = picker.SelectedBrush;
        }
    }

    private void ResetAppearanceButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is AppearanceViewModel vm)
            vm.Reset();
    }

    private void ThemeComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (!IsLoaded)
            return;

        if (ThemeComboBox.SelectedItem is not ComboBoxItem selectedTheme)
            return;

        // Labels must match the ComboBoxItem text exactly. An unknown label yields null, and
        // nothing is changed.
        string? themeFile = selectedTheme.Content?.ToString() switch
        {
            "Default" => "DarkTheme.xaml",
            "Green" => "GreenTheme.xaml",
            "Blue" => "BlueTheme.xaml",
            "Purple Night" => "PurpleNight.xaml",
            "Carbon" => "CarbonTheme.xaml",
            "Light" => "LightTheme.xaml",
            "Amber" => "AmberTheme.xaml",
            "Blood Red" => "BloodRedTheme.xaml",
            "Crimson Noir" => "CrimsonNoirTheme.xaml",
            "Multicolor Purple" => "RGBTheme.xaml",
            "Multicolor Orange" => "MulticolorOrangeTheme.xaml",
            _ => null
        };

        if (themeFile is null)
            return;

        ChangeTheme(themeFile);

        // The setting is recorded only when this view is hosted in MainWindow; otherwise the theme
        // is applied but not stored.
        if (Window.GetWindow(this) is MainWindow mainWindow)
        {
            mainWindow.Settings.Overlay.ThemeFile = themeFile;
        }
    }

    public static void ChangeTheme(string themeFile)
    {
        var mergedDictionaries = Application.Current.Resources.MergedDictionaries;

        // Icons.xaml also lives under Themes/, so it is excluded to keep it from being replaced as
        // if it were the theme.
        var oldThemeDictionary = mergedDictionaries.FirstOrDefault(dictionary =>
            dictionary.Source is not null &&
            dictionary.Source.OriginalString.StartsWith("Themes/", StringComparison.OrdinalIgnoreCase) &&
            !dictionary.Source.OriginalString.EndsWith("Icons.xaml", StringComparison.OrdinalIgnoreCase));

        var newThemeDictionary = new ResourceDictionary
        {
            Source = new Uri($"Themes/{themeFile}", UriKind.Relative)
        };

        // Replacing in place keeps the theme at its position in merge order, which matters because
        // later dictionaries win on duplicate keys.
        if (oldThemeDictionary is not null)
        {
            int index = mergedDictionaries.IndexOf(oldThemeDictionary);
            mergedDictionaries[index] = newThemeDictionary;
            return;
        }

        // This fallback needs at least one merged dictionary already present; otherwise Insert at
        // index 1 throws ArgumentOutOfRangeException.
        mergedDictionaries.Insert(1, newThemeDictionary);
    }

    private static int GetCurrentThemeIndex()
    {
        var activeThemeDictionary = Application.Current.Resources
            .MergedDictionaries
            .FirstOrDefault(dictionary =>
                dictionary.Source is not null &&
                dictionary.Source.OriginalString.StartsWith("Themes/", StringComparison.OrdinalIgnoreCase) &&
                !dictionary.Source.OriginalString.EndsWith("Icons.xaml", StringComparison.OrdinalIgnoreCase));

        // For example, "Themes/BlueTheme.xaml" splits to "BlueTheme.xaml", which maps to 2. With
        // no theme dictionary, the result falls back to "DarkTheme.xaml", which is 0.
        string themeFile = activeThemeDictionary?.Source?.OriginalString.Split('/').LastOrDefault() ?? "DarkTheme.xaml";

        // These indices must follow the order of the ComboBox items and match the label-to-file
        // switch in ThemeComboBox_SelectionChanged.
        return themeFile switch
        {
            "DarkTheme.xaml" => 0,
            "GreenTheme.xaml" => 1,
            "BlueTheme.xaml" => 2,
            "PurpleNight.xaml" => 3,
            "CarbonTheme.xaml" => 4,
            "LightTheme.xaml" => 5,
            "AmberTheme.xaml" => 6,
            "BloodRedTheme.xaml" => 7,
            "CrimsonNoirTheme.xaml" => 8,
            "RGBTheme.xaml" => 9,
            "MulticolorOrangeTheme.xaml" => 10,
            _ => 0
        };
    }
}
