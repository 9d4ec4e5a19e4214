/*
 * Hosts all seven views at once and shows exactly one of them, driven by the shared application
 * state rather than by the controls that were clicked. Navigation radios, the box picker and the
 * language menu only write to EnigmaSuiteState. The state's PropertyChanged handler then updates
 * the visible view and the active-box card on the UI thread. Choosing a tab or changing the active
 * box also starts the visible view's reload, and those tasks are not awaited. The power and
 * language buttons open their own context menus on left click, and the refresh and power commands
 * report progress through the state's toast.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EnigmaSuite.Models;
using EnigmaSuite.State;
using EnigmaSuite.Services;

namespace EnigmaSuite
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Dispatcher.Invoke runs the redraw on the UI thread whichever thread raises the
            // event, and re-running UpdateVisibleView also restarts the current view's load.
            LocalizationService.Instance.LanguageChanged += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateActiveBoxDisplay(EnigmaSuiteState.Instance.ActiveBox);
                    UpdateVisibleView(EnigmaSuiteState.Instance.SelectedTab);
                });
            };

            // Named elements exist by the time Loaded fires. Any exception from this first sync is
            // discarded here instead of reaching the App-level handler.
            Loaded += (_, _) =>
            {
                try
                {
                    UpdateVisibleView(EnigmaSuiteState.Instance.SelectedTab);
                    UpdateActiveBoxDisplay(EnigmaSuiteState.Instance.ActiveBox);
                }
                catch { }
            };

            EnigmaSuiteState.Instance.PropertyChanged += (s, e) =>
            {
                // BeginInvoke queues the update without blocking the thread that changed the
                // state. Only SelectedTab and ActiveBox are acted on, and an active-box change
                // redraws the card and then reloads the visible view.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (e.PropertyName == nameof(EnigmaSuiteState.SelectedTab))
                    {
                        UpdateVisibleView(EnigmaSuiteState.Instance.SelectedTab);
                    }
                    else if (e.PropertyName == nameof(EnigmaSuiteState.ActiveBox))
                    {
                        UpdateActiveBoxDisplay(EnigmaSuiteState.Instance.ActiveBox);
                        RefreshCurrentView();
                    }
                }));
            };
        }

        private void NavRadio_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must spell a NavigationTab member exactly, because TryParse is
            // case-sensitive here. For example, "TimersAndMovies" parses to
            // NavigationTab.TimersAndMovies, while an unknown tag changes nothing.
            if (sender is RadioButton radio && radio.Tag is string tagStr)
            {
                if (Enum.TryParse(tagStr, out NavigationTab tab))
                {
                    EnigmaSuiteState.Instance.SelectedTab = tab;
                }
            }
        }

        private void UpdateVisibleView(NavigationTab tab)
        {
            // A tab value outside these seven leaves every view collapsed.
            RemoteView.Visibility = (tab == NavigationTab.Remote) ? Visibility.Visible : Visibility.Collapsed;
            TimersView.Visibility = (tab == NavigationTab.TimersAndMovies) ? Visibility.Visible : Visibility.Collapsed;
            ChannelsView.Visibility = (tab == NavigationTab.Channels) ? Visibility.Visible : Visibility.Collapsed;
            SettingsSyncView.Visibility = (tab == NavigationTab.SettingsSync) ? Visibility.Visible : Visibility.Collapsed;
            BootlogoView.Visibility = (tab == NavigationTab.Bootlogo) ? Visibility.Visible : Visibility.Collapsed;
            BoxManagerView.Visibility = (tab == NavigationTab.BoxManager) ? Visibility.Visible : Visibility.Collapsed;
            SupportView.Visibility = (tab == NavigationTab.Support) ? Visibility.Visible : Visibility.Collapsed;

            // Checking the matching radio keeps the sidebar in step when the tab is changed from
            // elsewhere.
            switch (tab)
            {
                case NavigationTab.Remote:
                    RemoteNavRadio.IsChecked = true;
                    RemoteView.RefreshNowPlayingAsync();
                    break;
                case NavigationTab.TimersAndMovies:
                    TimersNavRadio.IsChecked = true;
                    TimersView.RefreshCurrentTabAsync();
                    break;
                case NavigationTab.Channels:
                    ChannelsNavRadio.IsChecked = true;
                    ChannelsView.LoadDataAsync();
                    break;
                case NavigationTab.SettingsSync:
                    SettingsNavRadio.IsChecked = true;
                    SettingsSyncView.UpdateBoxPickers();
                    break;
                case NavigationTab.Bootlogo:
                    BootlogoNavRadio.IsChecked = true;
                    break;
                case NavigationTab.BoxManager:
                    BoxManagerNavRadio.IsChecked = true;
                    break;
                case NavigationTab.Support:
                    SupportNavRadio.IsChecked = true;
                    break;
            }
        }

        private void RefreshCurrentView()
        {
            // Only these four tabs get a reload when the active box changes, and Bootlogo,
            // BoxManager and Support are left as they are.
            switch (EnigmaSuiteState.Instance.SelectedTab)
            {
                case NavigationTab.Remote:
                    RemoteView.RefreshNowPlayingAsync();
                    break;
                case NavigationTab.TimersAndMovies:
                    TimersView.RefreshCurrentTabAsync();
                    break;
                case NavigationTab.Channels:
                    ChannelsView.LoadDataAsync();
                    break;
                case NavigationTab.SettingsSync:
                    SettingsSyncView.UpdateBoxPickers();
                    break;
            }
        }

        private void UpdateActiveBoxDisplay(EnigmaBox box)
        {
            if (box != null)
            {
                // The dot is green when the box reports online and red otherwise.
                ActiveBoxDot.Fill = new System.Windows.Media.SolidColorBrush(box.IsOnline ? System.Windows.Media.Color.FromRgb(34, 197, 94) : System.Windows.Media.Color.FromRgb(239, 68, 68));
                ActiveBoxNameTxt.Text = box.Name;
                ActiveBoxIpTxt.Text = box.Ip;
                // With a model the text reads "model • distro", and a null distro becomes Enigma2,
                // so model M with no distro shows "M • Enigma2". Without a model, only the distro
                // is shown, or nothing.
                ActiveBoxModelTxt.Text = string.IsNullOrEmpty(box.Model) ? (box.Distro ?? string.Empty) : box.Model + " • " + (box.Distro ?? "Enigma2");
                ActiveBoxModelTxt.Visibility = string.IsNullOrEmpty(ActiveBoxModelTxt.Text) ? Visibility.Collapsed : Visibility.Visible;
                // Setting SelectedItem raises SelectionChanged, which writes back only when the
                // item differs from ActiveBox, so this sync cannot loop.
                if (ActiveBoxComboBox.SelectedItem != box) ActiveBoxComboBox.SelectedItem = box;
            }
            else
            {
                var isFi = LocalizationService.Instance.IsFinnish;
                ActiveBoxDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                ActiveBoxNameTxt.Text = LocalizationService.Instance.GetString("Header_NoBoxSelected", "");
                ActiveBoxIpTxt.Text = isFi ? "Lisää laite Laitteiden hallinnasta" : "Add device from Box Manager";
                ActiveBoxModelTxt.Text = string.Empty;
                ActiveBoxModelTxt.Visibility = Visibility.Collapsed;
                ActiveBoxComboBox.SelectedItem = null;
            }
        }

        private void ActiveBoxComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as when UpdateActiveBoxDisplay clears the picker, never
            // clears the active box.
            if (ActiveBoxComboBox.SelectedItem is EnigmaBox selected && selected != EnigmaSuiteState.Instance.ActiveBox)
            {
                EnigmaSuiteState.Instance.ActiveBox = selected;
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            var isFi = LocalizationService.Instance.IsFinnish;
            var box = EnigmaSuiteState.Instance.ActiveBox;
            // With an active box its details are refreshed between two toasts, and the second
            // toast appears only if the awaited refresh does not throw. With no box, discovery
            // starts and is flagged as manual.
            if (box != null)
            {
                EnigmaSuiteState.Instance.ShowToast(isFi ? $"Päivitetään laitteen tila ({box.Name})..." : $"Refreshing device status ({box.Name})...", false);
                await EnigmaSuiteState.Instance.RefreshBoxDetailsAsync(box);
                EnigmaSuiteState.Instance.ShowToast(isFi ? "Tila päivitetty!" : "Status updated!", false);
            }
            else
            {
                await EnigmaSuiteState.Instance.AutoDiscoverBoxesAsync(showFeedback: true);
            }
        }

        private void PowerButton_Click(object sender, RoutedEventArgs e)
        {
            if (PowerButton.ContextMenu != null)
            {
                // PlacementTarget is set so that a menu opened by code is positioned against the
                // button.
                PowerButton.ContextMenu.PlacementTarget = PowerButton;
                PowerButton.ContextMenu.IsOpen = true;
            }
        }

        private async void PowerCommand_Click(object sender, RoutedEventArgs e)
        {
            // The item's Tag is parsed as the action number sent to SetPowerStateAsync, so Reboot
            // sends 2. A missing active box is reported before anything is sent.
            if (sender is MenuItem menuItem && menuItem.Tag is string tagString && int.TryParse(tagString, out int action))
            {
                var isFi = LocalizationService.Instance.IsFinnish;
                var box = EnigmaSuiteState.Instance.ActiveBox;
                if (box == null)
                {
                    EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.GetString("Common_NoActiveBox", ""), true);
                    return;
                }

                EnigmaSuiteState.Instance.ShowToast(isFi ? "Lähetetään virtakomento..." : "Sending power command...", false);
                // The result is only a success flag, which picks either the confirmation toast or
                // the error toast.
                bool ok = await EnigmaSuite.Services.EnigmaBoxService.Shared.SetPowerStateAsync(box.Ip, action);
                if (ok)
                {
                    EnigmaSuiteState.Instance.ShowToast(isFi ? "Virtakomento suoritettu!" : "Power command executed!", false);
                }
                else
                {
                    EnigmaSuiteState.Instance.ShowToast(isFi ? "Virtakomento epäonnistui" : "Power command failed", true);
                }
            }
        }

        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            if (LanguageButton.ContextMenu != null)
            {
                LanguageButton.ContextMenu.PlacementTarget = LanguageButton;
                LanguageButton.ContextMenu.IsOpen = true;
            }
        }

        private void LanguageMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is string lang)
            {
                // The tag stored is fi, en or auto. For auto, the message names whichever language
                // IsFinnish reports just after this assignment.
                EnigmaSuiteState.Instance.Language = lang;
                string msg = lang == "fi" ? "Kieleksi valittu: Suomi" : 
                             lang == "en" ? "Language set to: English" : 
                             (LocalizationService.Instance.IsFinnish ? "Kieleksi valittu: Automaattinen (Suomi)" : "Language set to: Automatic (English)");
                EnigmaSuiteState.Instance.ShowToast(msg, false);
            }
        }
    }
}
