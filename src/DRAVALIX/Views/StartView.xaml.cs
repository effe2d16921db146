/*
 * Start page whose overlay status heading and description switch between active and inactive
 * wording when SetOverlayActive is called.
 */
using System.Windows.Controls;

namespace DRAVALIX.Views;

public partial class StartView : UserControl
{
    public StartView()
    {
        InitializeComponent();
    }

    public void SetOverlayActive(bool isActive)
    {
        // A resource reference, rather than a fixed brush, lets the status color follow theme
        // changes.
        OverlayStatusText.SetResourceReference(
            TextBlock.ForegroundProperty,
            isActive ? "AccentBrush" : "SecondaryTextBrush");

        if (isActive)
        {
            OverlayStatusText.Text = "Overlay is currently active";
            OverlayStatusDescription.Text = "The overlay is running and ready to display selected sensors.";
        }
        else
        {
            OverlayStatusText.Text = "Overlay is currently inactive";
            OverlayStatusDescription.Text = "Configure the sensors and appearance, then press START OVERLAY.";
        }
    }
}
