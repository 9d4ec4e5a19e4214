/*
 * Modal form that collects a receiver's name, IP and port. It is either prefilled from an existing
 * box for editing or starts from the XAML defaults for a new one. The caller reads BoxName, BoxIp
 * and BoxPort after DialogResult is true; the box passed in is never changed.
 */
using System;
using System.Windows;
using EnigmaSuite.Models;
using EnigmaSuite.Services;

namespace EnigmaSuite.Dialogs;

public partial class AddEditBoxDialog : Window
{
    public string BoxName { get; private set; } = string.Empty;
    public string BoxIp { get; private set; } = string.Empty;
    public int BoxPort { get; private set; } = 80;

    public AddEditBoxDialog(EnigmaBox? existing = null)
    {
        InitializeComponent();

        bool isFi = LocalizationService.Instance.IsFinnish;

        // A null argument selects add mode, which keeps the IP and port defaults set in the XAML.
        if (existing != null)
        {
            HeaderTitleText.Text = LocalizationService.Instance.GetString("Dialog_EditBoxTitle", "Muokkaa boksia");
            Title = isFi ? "Muokkaa boksia" : "Edit Box";
            NameTextBox.Text = existing.Name;
            IpTextBox.Text = existing.Ip;
            PortTextBox.Text = existing.Port.ToString();
            SaveButton.Content = LocalizationService.Instance.GetString("Common_Save", "Tallenna");
        }
        else
        {
            HeaderTitleText.Text = LocalizationService.Instance.GetString("Dialog_AddBoxTitle", "Lisää uusi laite");
            Title = isFi ? "Lisää boksi" : "Add Box";
            SaveButton.Content = LocalizationService.Instance.GetString("Dialog_SaveBox", "Tallenna laite");
        }

        IpTextBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string ip = IpTextBox.Text.Trim();
        if (string.IsNullOrEmpty(ip))
        {
            bool isFi = LocalizationService.Instance.IsFinnish;
            MessageBox.Show(isFi ? "Syötä laitteen IP-osoite." : "Please enter the device IP address.", isFi ? "IP puuttuu" : "IP missing", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        int port = 80;
        // TryParse leaves port at 0 on failure, so unparsable and non-positive input both fall
        // back to 80: "abc" and "-5" give 80, while "8080" stays 8080.
        if (!int.TryParse(PortTextBox.Text.Trim(), out port) || port <= 0) port = 80;

        BoxIp = ip;
        // A blank or whitespace-only name falls back to the trimmed IP.
        BoxName = string.IsNullOrWhiteSpace(NameTextBox.Text) ? ip : NameTextBox.Text.Trim();
        BoxPort = port;

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
