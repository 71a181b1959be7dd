using System.Windows;
using FontIcon2Image.Licensing;

namespace FontIcon2Image.Views;

/// <summary>Asks for a product key and activates it with the licence server.</summary>
public partial class UnlockWindow : Window
{
    public UnlockWindow(Window owner)
    {
        InitializeComponent();
        Owner = owner;
        Loaded += (_, _) => KeyBox.Focus();
    }

    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        UnlockButton.IsEnabled = false;
        MessageText.Text = "Checking your key...";
        var result = await LicenceState.ActivateAsync(KeyBox.Text);

        // The person may have closed the window while the server was asked.
        if (!IsVisible)
        {
            return;
        }
        if (result.Ok)
        {
            MessageBox.Show(this, result.Message, "Icon Alive", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
            return;
        }
        MessageText.Text = result.Message;
        UnlockButton.IsEnabled = true;
    }
}
