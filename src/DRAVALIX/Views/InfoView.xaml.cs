/*
 * Hosts the info page and opens hyperlink targets with the system's default handler instead of
 * navigating inside the app.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DRAVALIX.Views;

public partial class InfoView : UserControl
{
    public InfoView()
    {
        InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(
        object sender,
        RequestNavigateEventArgs e)
    {
        // UseShellExecute must be true so the shell opens the URL with its registered handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true
        });

        // Marking the event handled stops WPF from also trying to navigate.
        e.Handled = true;
    }
}
