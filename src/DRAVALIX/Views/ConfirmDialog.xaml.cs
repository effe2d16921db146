/*
 * Modal yes/no dialog showing the given message. Delete sets DialogResult to true and Cancel sets
 * it to false; either one closes the window and becomes ShowDialog's return value.
 */
using System.Windows;

namespace DRAVALIX.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string message)
    {
        InitializeComponent();

        MessageText.Text = message;
    }

    private void DeleteButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
