using System.Globalization;
using System.Windows;
using SeldaLin.Drivers;

namespace DataDownloader.Views;

/// <summary>
/// Asks for a WiFi instrument's network address and port (80, its HTTP port, unless changed). OK closes the window
/// only once both read as an endpoint, which <see cref="Endpoint"/> then holds.
/// </summary>
public partial class NetworkAddressWindow : Window
{
    public NetworkAddressWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => AddressBox.Focus();
    }

    /// <summary>The address and port given; null until OK is pressed on a valid pair.</summary>
    public NetworkEndpoint? Endpoint { get; private set; }

    private void Accept(object sender, RoutedEventArgs e)
    {
        string address = AddressBox.Text.Trim();
        if (address.Length == 0
            || !int.TryParse(PortBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            || port is < 1 or > 65535)
        {
            ErrorText.Text = "Enter the instrument's address, and a port from 1 to 65535.";
            return;
        }

        Endpoint = new NetworkEndpoint(address, port);
        DialogResult = true;
    }
}
