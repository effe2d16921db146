/*
 * Hosts the settings page and binds it to the supplied SettingsViewModel through DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using DRAVALIX.Services;
using DRAVALIX.ViewModels;

namespace DRAVALIX.Views;

public partial class SettingsView : UserControl
{
    public SettingsView(SettingsViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;
    }
}
