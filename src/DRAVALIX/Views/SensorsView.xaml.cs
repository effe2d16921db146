/*
 * Hosts the sensors page and binds it to the supplied SensorsViewModel through DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using DRAVALIX.Models;
using DRAVALIX.ViewModels;

namespace DRAVALIX.Views;

public partial class SensorsView : UserControl
{
    public SensorsView(SensorsViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;
    }
}
