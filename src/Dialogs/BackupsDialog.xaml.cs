/*
 * Lists, saves, reads and deletes local settings backups stored as JSON files in the user's
 * application data folder. SaveBackup writes files with boxName, boxIp, timestamp and settings
 * fields. LoadBackups reads the same names back into BackupRecord rows, and ReadBackupSettings
 * returns just the settings map for a chosen file. The dialog restores nothing itself: Restore
 * sets SelectedBackupToRestore and closes with a true result for the caller to act on. File and
 * JSON errors are swallowed throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using EnigmaSuite.Models;
using EnigmaSuite.Services;

namespace EnigmaSuite.Dialogs;

public partial class BackupsDialog : Window
{
    /// <summary>
    /// Stays null unless a restore was confirmed.
    /// </summary>
    public BackupRecord? SelectedBackupToRestore { get; private set; }

    private List<BackupRecord> _backups = new();

    public BackupsDialog()
    {
        InitializeComponent();
        LoadBackups();
    }

    /// <summary>
    /// Creates the folder on every access; CreateDirectory does nothing if the folder already
    /// exists.
    /// </summary>
    private static string BackupDir
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EnigmaSuite", "Backups");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private void LoadBackups()
    {
        _backups.Clear();
        try
        {
            foreach (var file in Directory.GetFiles(BackupDir, "settings_backup_*.json"))
            {
                try
                {
                    string json = File.ReadAllText(file);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    
                    // A missing or null boxName shows as Boksi, and a missing boxIp as an empty
                    // string.
                    string boxName = root.TryGetProperty("boxName", out var bn) ? bn.GetString() ?? "Boksi" : "Boksi";
                    string boxIp = root.TryGetProperty("boxIp", out var bi) ? bi.GetString() ?? "" : "";
                    // The date shown is the file's creation time, not the timestamp stored inside
                    // the JSON.
                    DateTime date = File.GetCreationTime(file);

                    int count = 0;
                    if (root.TryGetProperty("settings", out var settingsEl) && settingsEl.ValueKind == JsonValueKind.Object)
                    {
                        // Counts top-level keys; a missing or non-object settings value leaves the
                        // count at 0.
                        count = settingsEl.EnumerateObject().Count();
                    }

                    _backups.Add(new BackupRecord
                    {
                        BoxName = boxName,
                        BoxIP = boxIp,
                        Date = date,
                        FilePath = file,
                        EntryCount = count
                    });
                }
                catch { }
            }
        }
        catch { }

        // Sorts newest first and assigns a new list, so the ListView rebinds after every reload.
        _backups = _backups.OrderByDescending(b => b.Date).ToList();
        BackupsListView.ItemsSource = _backups;
    }

    public static void SaveBackup(string boxName, string boxIp, Dictionary<string, string> settings)
    {
        try
        {
            // Files are named to the local second, so two saves within the same second target the
            // same file and the later one replaces the earlier.
            string fileName = $"settings_backup_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            string fullPath = Path.Combine(BackupDir, fileName);
            
            var payload = new
            {
                boxName,
                boxIp,
                timestamp = DateTime.UtcNow,
                settings
            };
            string json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(fullPath, json);
        }
        catch (Exception) { }
    }

    public static Dictionary<string, string>? ReadBackupSettings(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return null;
            string json = File.ReadAllText(filePath);
            using var doc = JsonDocument.Parse(json);
            // Returns null for a missing file, unparsable JSON, an absent settings field, or
            // values that cannot be read as strings.
            if (doc.RootElement.TryGetProperty("settings", out var settingsEl))
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(settingsEl.GetRawText());
            }
        }
        catch { }
        return null;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        // The row's button inherits its BackupRecord from the template's DataContext; declining
        // the prompt leaves the dialog open.
        if (sender is FrameworkElement fe && fe.DataContext is BackupRecord record)
        {
            bool isFi = LocalizationService.Instance.IsFinnish;
            string confirmMsg = isFi 
                ? $"Haluatko varmasti palauttaa varmuuskopion '{record.BoxName}' ({record.FormattedDate})?"
                : $"Are you sure you want to restore backup '{record.BoxName}' ({record.FormattedDate})?";
            string confirmTitle = isFi ? "Vahvista palautus" : "Confirm Restore";

            if (MessageBox.Show(confirmMsg, confirmTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                SelectedBackupToRestore = record;
                DialogResult = true;
                Close();
            }
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Deletes without confirmation, then reloads, so a failed delete leaves the row in place.
        if (sender is FrameworkElement fe && fe.DataContext is BackupRecord record)
        {
            try
            {
                if (File.Exists(record.FilePath))
                {
                    File.Delete(record.FilePath);
                }
            }
            catch { }
            LoadBackups();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
