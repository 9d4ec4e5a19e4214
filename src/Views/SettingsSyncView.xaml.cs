/*
 * Compares two sets of receiver settings, lets the user choose which source values to copy, and
 * uploads them to the target. The source or target dictionary is replaced by one of three paths: a
 * live fetch, an opened or dropped package, or a restored backup. Each path then calls BuildDiff,
 * which rebuilds the full entry list, reapplies the filters into the grid's bound collection and
 * redraws the tuner cards. Filter controls only reshape the visible collection. Sync reads
 * selections from the full list, backs up the target, merges, uploads and rebuilds the diff from
 * the merged result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EnigmaSuite.Dialogs;
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using EnigmaSuite.State;

namespace EnigmaSuite.Views
{
    public partial class SettingsSyncView : UserControl
    {
        /// <summary>
        /// Boxes currently chosen in the pickers; null until a selection arrives, and every action
        /// that needs them checks first.
        /// </summary>
        private EnigmaBox? _sourceBox;
        private EnigmaBox? _targetBox;

        /// <summary>
        /// Key-to-value maps with case-insensitive lookup at start; fetch, package and backup paths
        /// replace the instance outright rather than filling it.
        /// </summary>
        private Dictionary<string, string> _sourceSettings = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _targetSettings = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Id of the box whose fetch filled _targetSettings; Sync refuses any other target.
        /// </summary>
        private Guid? _targetSettingsBoxId;

        /// <summary>
        /// Full diff built by BuildDiff. The filtered collection is the grid's ItemsSource and is
        /// cleared and refilled in place, never reassigned, so the binding made in the constructor
        /// stays valid.
        /// </summary>
        private List<SettingEntry> _allEntries = new();
        private System.Collections.ObjectModel.ObservableCollection<SettingEntry> _filteredEntries = new();
        private SettingsCategory _currentCategory = SettingsCategory.All;

        public SettingsSyncView()
        {
            InitializeComponent();
            DiffDataGrid.ItemsSource = _filteredEntries;

            // Marshals onto the view's dispatcher, then rebuilds the tuner cards (their labels
            // come from the localization service) and refreshes the grid.
            LocalizationService.Instance.LanguageChanged += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    BuildTunerComparison();
                    DiffDataGrid.Items.Refresh();
                });
            };

            // Pickers are refilled on every Loaded, so boxes added to the shared state since
            // construction appear.
            Loaded += (_, _) => UpdateBoxPickers();
        }

        /// <summary>
        /// Rebinds both pickers to one snapshot of the shared boxes and prefers distinct picks.
        /// With one box, both pickers take index 0; with two or more, source takes 0 and target
        /// takes 1. Setting SelectedIndex raises the selection handlers, which update _sourceBox
        /// and _targetBox.
        /// </summary>
        public void UpdateBoxPickers()
        {
            var boxes = EnigmaSuiteState.Instance.Boxes.ToList();
            SourceBoxPicker.ItemsSource = boxes;
            TargetBoxPicker.ItemsSource = boxes;

            if (boxes.Count > 0)
            {
                SourceBoxPicker.SelectedIndex = 0;
                TargetBoxPicker.SelectedIndex = boxes.Count > 1 ? 1 : 0;
            }
        }

        private void SourceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SourceBoxPicker == null) return;
            _sourceBox = SourceBoxPicker.SelectedItem as EnigmaBox;
        }

        private void TargetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TargetBoxPicker == null) return;
            _targetBox = TargetBoxPicker.SelectedItem as EnigmaBox;

            if (_targetBox != null && TargetOfflineBanner != null)
            {
                // Warn if target is offline and not virtual
                TargetOfflineBanner.Visibility = !_targetBox.Ip.StartsWith("package://") && !_targetBox.IsOnline
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Live boxes are fetched; package boxes keep the dictionary loaded for them. A null fetch
        /// result keeps the previous dictionary for that side, and the diff is rebuilt either way.
        /// </summary>
        private async void FetchSettings_Click(object sender, RoutedEventArgs e)
        {
            bool fi = LocalizationService.Instance.IsFinnish;

            if (_sourceBox == null || _targetBox == null)
            {
                EnigmaSuiteState.Instance.ShowToast(fi ? "Valitse sekä lähde- että kohdeboksi" : "Select both source and target box", isError: true);
                return;
            }

            EnigmaSuiteState.Instance.ShowToast(fi ? "Noudetaan asetuksia vertailua varten..." : "Fetching settings for comparison...", isError: false);

            // Fetch source
            if (!_sourceBox.Ip.StartsWith("package://"))
            {
                var srcSett = await EnigmaBoxService.Shared.FetchBoxSettingsAsync(_sourceBox.Ip);
                if (srcSett != null) _sourceSettings = srcSett;
            }

            // Fetch target
            if (!_targetBox.Ip.StartsWith("package://"))
            {
                var fetchedBox = _targetBox;
                var tgtSett = await EnigmaBoxService.Shared.FetchBoxSettingsAsync(fetchedBox.Ip);
                if (tgtSett != null) { _targetSettings = tgtSett; _targetSettingsBoxId = fetchedBox.Id; }
            }

            BuildDiff();
        }

        /// <summary>
        /// Takes the sorted union of both key sets; a key absent on one side gets a null value
        /// there.
        /// </summary>
        private void BuildDiff()
        {
            var keys = _sourceSettings.Keys.Union(_targetSettings.Keys).OrderBy(k => k).ToList();
            _allEntries.Clear();

            foreach (var k in keys)
            {
                _sourceSettings.TryGetValue(k, out var src);
                _targetSettings.TryGetValue(k, out var tgt);

                var cat = Services.SettingsParser.Shared.Categorize(k);
                // Default selection example: source "1", target "0" is selected; source null,
                // target "x" is not, since there is nothing to copy; equal values are not.
                _allEntries.Add(new SettingEntry
                {
                    Key = k,
                    SourceValue = src,
                    TargetValue = tgt,
                    Category = cat,
                    IsSelected = src != tgt && src != null // default sync changes
                });
            }

            FilterEntries();
            BuildTunerComparison();
        }

        /// <summary>
        /// Draws one card per tuner slot up to the larger count. With 2 source tuners and 3 target
        /// tuners, three cards are drawn, and the third shows the missing label for the source.
        /// </summary>
        private void BuildTunerComparison()
        {
            TunersStackPanel.Children.Clear();
            if (_sourceBox == null || _targetBox == null)
            {
                TunerCard.Visibility = Visibility.Collapsed;
                return;
            }

            int tCount = Math.Max(_sourceBox.Tuners.Count, _targetBox.Tuners.Count);
            if (tCount == 0)
            {
                TunerCard.Visibility = Visibility.Collapsed;
                return;
            }

            bool fi = LocalizationService.Instance.IsFinnish;
            string srcLabel = LocalizationService.Instance.GetString("Sync_SourceLabel", "");
            string tgtLabel = LocalizationService.Instance.GetString("Sync_TargetLabel", "");
            string missingLabel = LocalizationService.Instance.GetString("Sync_Missing", "");

            TunerCard.Visibility = Visibility.Visible;

            for (int i = 0; i < tCount; i++)
            {
                var s = i < _sourceBox.Tuners.Count ? _sourceBox.Tuners[i] : null;
                var t = i < _targetBox.Tuners.Count ? _targetBox.Tuners[i] : null;

                var border = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 10, 0)
                };

                var stack = new StackPanel();
                // Letters follow the slot index: i=0 gives 'A', i=2 gives 'C'.
                stack.Children.Add(new TextBlock
                {
                    Text = (fi ? "Viritin " : "Tuner ") + (char)('A' + i),
                    FontWeight = FontWeights.Bold,
                    FontSize = 12
                });
                stack.Children.Add(new TextBlock
                {
                    Text = srcLabel + " " + (s?.FamilyDisplayName ?? missingLabel),
                    FontSize = 11,
                    Foreground = Brushes.Gray
                });
                stack.Children.Add(new TextBlock
                {
                    Text = tgtLabel + " " + (t?.FamilyDisplayName ?? missingLabel),
                    FontSize = 11,
                    Foreground = Brushes.Gray
                });

                border.Child = stack;
                TunersStackPanel.Children.Add(border);
            }
        }

        /// <summary>
        /// Keeps an entry only if it passes every active filter: category, the differences
        /// checkbox, and a trimmed, case-insensitive search over key and both values. An empty
        /// query matches everything. The null guard covers handlers that fire while controls are
        /// still being created, such as the radio button checked in markup.
        /// </summary>
        private void FilterEntries()
        {
            if (SearchDiffTextBox == null || OnlyDifferencesCheckBox == null || _filteredEntries == null || _allEntries == null) return;

            var q = SearchDiffTextBox.Text?.Trim() ?? string.Empty;
            bool onlyDiff = OnlyDifferencesCheckBox.IsChecked == true;

            var filtered = _allEntries.Where(e =>
            {
                if (_currentCategory != SettingsCategory.All && e.Category != _currentCategory) return false;
                if (onlyDiff && !e.IsDifferent) return false;
                if (!string.IsNullOrEmpty(q))
                {
                    return e.Key.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           (e.SourceValue != null && e.SourceValue.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                           (e.TargetValue != null && e.TargetValue.Contains(q, StringComparison.OrdinalIgnoreCase));
                }
                return true;
            }).ToList();

            _filteredEntries.Clear();
            foreach (var item in filtered)
                _filteredEntries.Add(item);
        }

        /// <summary>
        /// The Tag holds the enum name, so it must match a SettingsCategory member (for example
        /// "Epg", not the displayed "EPG"); an unparseable tag leaves the category unchanged.
        /// </summary>
        private void Category_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string catStr)
            {
                if (Enum.TryParse<SettingsCategory>(catStr, out var cat))
                {
                    _currentCategory = cat;
                    FilterEntries();
                }
            }
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            FilterEntries();
        }

        private void SearchDiff_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            FilterEntries();
        }

        /// <summary>
        /// Only visible rows are touched; hidden entries keep their selection, and Sync reads the
        /// full list, so they still count. The grid is refreshed so the checkboxes redraw.
        /// </summary>
        private void SelectAll_Checked(object sender, RoutedEventArgs e)
        {
            foreach (var entry in _filteredEntries)
                entry.IsSelected = true;
            DiffDataGrid.Items.Refresh();
        }

        private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var entry in _filteredEntries)
                entry.IsSelected = false;
            DiffDataGrid.Items.Refresh();
        }

        /// <summary>
        /// Copies only selected entries that have a source value, and only after the settings of the
        /// box now picked as target were fetched. Before uploading, it backs up the target's
        /// current dictionary, but only when that dictionary is non-empty. The merge
        /// starts from the target's values: target {a=1, b=2} with selected source a=5 gives {a=5,
        /// b=2}. On success, the merged map becomes the target state and the rebuilt diff shows the
        /// synced rows as equal; on failure, nothing local changes.
        /// </summary>
        private async void Sync_Click(object sender, RoutedEventArgs e)
        {
            bool fi = LocalizationService.Instance.IsFinnish;

            if (_targetBox == null)
            {
                EnigmaSuiteState.Instance.ShowToast(fi ? "Valitse kohdeboksi" : "Select target box", isError: true);
                return;
            }

            if (_targetSettingsBoxId != _targetBox.Id)
            {
                EnigmaSuiteState.Instance.ShowToast(fi ? "Nouda ensin kohdeboksin asetukset" : "Fetch the target box's settings first", isError: true);
                return;
            }

            var toSync = _allEntries.Where(x => x.IsSelected && x.SourceValue != null).ToList();
            if (toSync.Count == 0)
            {
                EnigmaSuiteState.Instance.ShowToast(fi ? "Yhtään asetusta ei ole valittu synkronoitavaksi" : "No settings selected for sync", isError: true);
                return;
            }

            string msg = fi ? $"Haluatko varmasti synkronoida {toSync.Count} asetusta kohteeseen '{_targetBox.Name}'?\n\nKohteen vanhoista asetuksista luodaan automaattisesti varmuuskopio." :
                              $"Are you sure you want to sync {toSync.Count} settings to target '{_targetBox.Name}'?\n\nA backup of the target's current settings will be created automatically.";
            string title = fi ? "Vahvista synkronointi" : "Confirm Sync";

            if (MessageBox.Show(msg, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // 1. Backup target settings first!
            if (_targetSettings.Count > 0)
            {
                BackupsDialog.SaveBackup(_targetBox.Name, _targetBox.Ip, _targetSettings);
            }

            // 2. Merge target settings with selected source settings
            var merged = new Dictionary<string, string>(_targetSettings, StringComparer.OrdinalIgnoreCase);
            foreach (var entry in toSync)
            {
                merged[entry.Key] = entry.SourceValue!;
            }

            // 3. Upload to target box
            EnigmaSuiteState.Instance.ShowToast(fi ? "Lähetetään asetukset boksille..." : "Uploading settings to box...", isError: false);
            var success = await EnigmaBoxService.Shared.UploadBoxSettingsAsync(_targetBox.Ip, merged);

            if (success)
            {
                EnigmaSuiteState.Instance.ShowToast(fi ? "Asetukset synkronoitu ja boksin GUI käynnistetty!" : "Settings synced and box GUI restarted!", isError: false);
                _targetSettings = merged;
                BuildDiff();
            }
            else
            {
                EnigmaSuiteState.Instance.ShowToast(fi ? "Synkronointi epäonnistui" : "Sync failed", isError: true);
            }
        }

        /// <summary>
        /// Passes the chosen path to the same loader used for dropped files.
        /// </summary>
        private void OpenPackage_Click(object sender, RoutedEventArgs e)
        {
            bool fi = LocalizationService.Instance.IsFinnish;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = fi ? "Avaa Enigma2-asennuspaketti tai asetustiedosto" : "Open Enigma2 Package or Settings File",
                Filter = fi ? "Asennuspaketit ja asetukset (*.tar.bz2;*.tar.gz;*.zip;settings)|*.tar.bz2;*.tar.gz;*.zip;settings;*.txt|Kaikki tiedostot (*.*)|*.*" :
                             "Packages and settings (*.tar.bz2;*.tar.gz;*.zip;settings)|*.tar.bz2;*.tar.gz;*.zip;settings;*.txt|All files (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                LoadPackageFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Adds the unpacked package as a box in the shared list. UpdateBoxPickers resets both
        /// selections, so the package box must be selected as source after that call. Its settings
        /// are assigned directly, because a fetch skips package boxes.
        /// </summary>
        private async void LoadPackageFile(string filePath)
        {
            bool fi = LocalizationService.Instance.IsFinnish;
            EnigmaSuiteState.Instance.ShowToast(fi ? "Puretaan paketin tietoja..." : "Extracting package contents...", isError: false);

            var info = await RootfsPackageService.Shared.ExtractSettingsAsync(filePath);
            if (info != null)
            {
                var virtualBox = RootfsPackageService.Shared.CreateVirtualBox(info);
                
                EnigmaSuiteState.Instance.Boxes.Add(virtualBox);
                UpdateBoxPickers();

                // Select as source box automatically
                SourceBoxPicker.SelectedItem = virtualBox;
                _sourceSettings = info.Settings;
                BuildDiff();

                EnigmaSuiteState.Instance.ShowToast(fi ? $"Paketti avattu: {info.ModelName} ({info.Settings.Count} asetusta)" : $"Package opened: {info.ModelName} ({info.Settings.Count} settings)", isError: false);
            }
            else
            {
                EnigmaSuiteState.Instance.ShowToast(fi ? "Paketista ei löytynyt asetustiedostoa" : "No settings file found in package", isError: true);
            }
        }

        /// <summary>
        /// A restored backup replaces only the source dictionary; the pickers are left as they are,
        /// and a null read changes nothing.
        /// </summary>
        private void Backups_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new BackupsDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && dlg.SelectedBackupToRestore != null)
            {
                bool fi = LocalizationService.Instance.IsFinnish;
                var backup = dlg.SelectedBackupToRestore;
                var backupSettings = BackupsDialog.ReadBackupSettings(backup.FilePath);
                if (backupSettings != null)
                {
                    _sourceSettings = backupSettings;
                    BuildDiff();
                    EnigmaSuiteState.Instance.ShowToast(fi ? "Varmuuskopio ladattu: " + backup.BoxName : "Backup loaded: " + backup.BoxName, isError: false);
                }
            }
        }

        /// <summary>
        /// Offers a copy effect only for file drops, so other dragged data shows as not accepted.
        /// </summary>
        private void SettingsSync_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void SettingsSync_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // Only the first dropped file is loaded.
                    LoadPackageFile(files[0]);
                }
            }
        }
    }
}
