using System.Windows;
using SeldaLin.Drivers;

namespace DataDownloader.Views;

/// <summary>
/// Asks for a WiFi instrument's network address, the one thing its downloads take from it (they reach the
/// instrument's own HTTP port, 80). OK closes the window only once an address is given, which
/// <see cref="Endpoint"/> then holds.
/// </summary>
public partial class NetworkAddressWindow : Window
{
    public NetworkAddressWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => AddressBox.Focus();
    }

    /// <summary>The address given, on port 80; null until OK is pressed on an address.</summary>
    public NetworkEndpoint? Endpoint { get; private set; }

    private void Accept(object sender, RoutedEventArgs e)
    {
        string address = AddressBox.Text.Trim();
        if (address.Length == 0)
        {
            ErrorText.Text = "Enter the instrument's address.";
            return;
        }

        Endpoint = new NetworkEndpoint(address, 80);
        DialogResult = true;
    }
}
