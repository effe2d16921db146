/*
 * Binds the statistics page to its view model and calls Load each time the control's Loaded event
 * fires.
 */
using System.Windows.Controls;
using DRAVALIX.ViewModels;

namespace DRAVALIX.Views;

public partial class StatisticsView : UserControl
{
    public StatisticsView(StatisticsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Load();
    }
}
