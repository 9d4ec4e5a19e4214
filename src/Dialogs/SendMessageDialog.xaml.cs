/*
 * Modal prompt that collects on-screen message text and a display time in seconds, and exposes
 * both to the caller once DialogResult is true.
 */
using System;
using System.Windows;
using EnigmaSuite.Services;

namespace EnigmaSuite.Dialogs;

public partial class SendMessageDialog : Window
{
    public string MessageText { get; private set; } = string.Empty;
    public int TimeoutSeconds { get; private set; } = 8;

    public SendMessageDialog()
    {
        InitializeComponent();
        MessageTextBox.Focus();
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // Stored before validation, so MessageText holds the trimmed text even when the empty
        // check keeps the dialog open.
        MessageText = MessageTextBox.Text.Trim();
        if (string.IsNullOrEmpty(MessageText))
        {
            bool isFi = LocalizationService.Instance.IsFinnish;
            MessageBox.Show(isFi ? "Kirjoita lähetettävä viesti." : "Please enter a message to send.", isFi ? "Viesti puuttuu" : "Missing message", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Unparsable or non-positive input keeps the previous value, which starts at 8: "0" keeps
        // 8, while "15" gives 15.
        if (int.TryParse(TimeoutTextBox.Text.Trim(), out int t) && t > 0)
        {
            TimeoutSeconds = t;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
