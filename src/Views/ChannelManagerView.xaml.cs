/*
 * Drives the three-pane channel screen: it loads favourite lists and the full channel list of the
 * active receiver, filters the chosen list by the search box, and shows the picked channel's
 * guide. LoadDataAsync runs on load, on becoming visible, on switching the TV or radio option and
 * on a change of active box. It then selects a list item, and the selection handlers fetch
 * channels into _channels. FilterAndDisplayChannels copies the matches into the bound collection,
 * and selecting a row there triggers the guide fetch. Zap, stream and timer actions act on the
 * selected channel or guide entry against the active box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using EnigmaSuite.State;

namespace EnigmaSuite.Views
{
    public partial class ChannelManagerView : UserControl
    {
        /// <summary>
        /// Set only by Channel_SelectionChanged and read by zap, stream and the language handler;
        /// it keeps the last channel even when the filtered list becomes empty.
        /// </summary>
        private EnigmaSuite.Models.Channel? _selectedChannel;
        private List<Bouquet> _bouquets = new();
        /// <summary>
        /// The list the search filters: either the same instance as _allChannels or the list
        /// fetched for the selected bouquet.
        /// </summary>
        private List<EnigmaSuite.Models.Channel> _channels = new();
        private List<EnigmaSuite.Models.Channel> _allChannels = new();

        /// <summary>
        /// Bound once as the ListView source and refilled in place, so the binding never needs
        /// resetting.
        /// </summary>
        private ObservableCollection<EnigmaSuite.Models.Channel> _displayedChannels = new();

        public ChannelManagerView()
        {
            InitializeComponent();
            
            ChannelsListView.ItemsSource = _displayedChannels;

            // Both load and each return to visibility reload, so the lists reflect the box as it
            // is when the view is shown.
            Loaded += async (_, _) => await LoadDataAsync();
            IsVisibleChanged += async (_, e) =>
            {
                if (IsVisible)
                {
                    await LoadDataAsync();
                }
            };

            // Kuunnellaan boksin vaihtumista
            EnigmaSuiteState.Instance.PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName == nameof(EnigmaSuiteState.ActiveBox))
                {
                    // The state change may be raised off the UI thread, so the reload is
                    // marshalled through the Dispatcher before touching controls.
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        if (IsVisible)
                        {
                            await LoadDataAsync();
                        }
                    });
                }
            };

            // Kuunnellaan kielenvaihtoa
            LocalizationService.Instance.LanguageChanged += () =>
            {
                // Invoke runs synchronously on the UI thread, so the prompt text and the count
                // word switch language together.
                Dispatcher.Invoke(() =>
                {
                    if (_selectedChannel == null && DetailChannelName != null)
                    {
                        DetailChannelName.Text = LocalizationService.Instance.GetString("Channels_SelectChannelPrompt", "Valitse kanava listalta");
                    }
                    // Re-running the filter rebuilds the count text with the count word in the new
                    // language.
                    FilterAndDisplayChannels();
                });
            };
        }

        /// <summary>
        /// Both radio buttons share this handler; Checked fires for the newly checked one, so each
        /// switch triggers one reload.
        /// </summary>
        private async void TvRadio_Checked(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        public async System.Threading.Tasks.Task LoadDataAsync()
        {
            var box = EnigmaSuiteState.Instance.ActiveBox;
            // Without an active box every list is emptied so channels of a previous box are not
            // left on screen.
            if (box == null)
            {
                _bouquets.Clear();
                _channels.Clear();
                _allChannels.Clear();
                _displayedChannels.Clear();
                
                if (BouquetsListBox != null) BouquetsListBox.ItemsSource = null;
                if (AllChannelsCountBadge != null) AllChannelsCountBadge.Text = "0";
                if (ChannelCountText != null) ChannelCountText.Text = LocalizationService.Instance.GetString("Common_NoActiveBox", "Ei valittua boksia");
                return;
            }

            // Decides whether the TV or the radio lists are fetched; the null check guards a
            // control that may not exist yet.
            bool isRadio = RadioBtn != null && RadioBtn.IsChecked == true;
            try
            {
                _bouquets = await EnigmaBoxService.Shared.FetchBouquetsAsync(box.Ip, isRadio, box.Port);
                if (BouquetsListBox != null) BouquetsListBox.ItemsSource = _bouquets;

                _allChannels = await EnigmaBoxService.Shared.FetchAllChannelsAsync(box.Ip, isRadio, box.Port);
                if (AllChannelsCountBadge != null) AllChannelsCountBadge.Text = _allChannels.Count.ToString();

                // Selecting an item raises the matching selection handler, which fills _channels;
                // the first bouquet is preferred, and the full list is used only when there are no
                // bouquets.
                if (_bouquets.Count > 0 && BouquetsListBox != null)
                {
                    BouquetsListBox.SelectedIndex = 0;
                }
                else if (_allChannels.Count > 0 && AllChannelsListBox != null)
                {
                    AllChannelsListBox.SelectedIndex = 0;
                }

                // Set only after both fetches succeed; the guide fetch and zap both require this
                // flag.
                box.IsOnline = true;
            }
            catch
            {
            }
        }

        private async void AllChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AllChannelsListBox.SelectedItem != null)
            {
                // Setting -1 raises Bouquet_SelectionChanged, but its SelectedItem test then
                // fails, so no fetch happens; only one of the two lists stays selected.
                BouquetsListBox.SelectedIndex = -1;
                // Assigns the reference, not a copy.
                _channels = _allChannels;
                FilterAndDisplayChannels();
            }
        }

        private async void Bouquet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (BouquetsListBox.SelectedItem is Bouquet b)
            {
                // This in turn raises AllChannels_SelectionChanged, which does nothing because its
                // SelectedItem is then null.
                AllChannelsListBox.SelectedIndex = -1;
                var box = EnigmaSuiteState.Instance.ActiveBox;
                if (box == null) return;

                // The bouquet's channels are fetched again by its Id each time it is selected.
                _channels = await EnigmaBoxService.Shared.FetchChannelsAsync(box.Ip, b.Id, box.Port);
                FilterAndDisplayChannels();
            }
        }

        private void FilterAndDisplayChannels()
        {
            if (ChannelSearchTextBox == null || ChannelCountText == null || ChannelsListView == null || _displayedChannels == null) return;

            string q = ChannelSearchTextBox.Text?.Trim() ?? string.Empty;
            // An empty query uses _channels as it is; otherwise a case-insensitive substring
            // match, so "yle" matches "YLE TV1".
            List<Models.Channel> filtered = string.IsNullOrEmpty(q)
                ? _channels
                : _channels.Where(c => c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

            _displayedChannels.Clear();
            foreach (var ch in filtered)
            {
                _displayedChannels.Add(ch);
            }

            string localizedCountWord = LocalizationService.Instance.GetString("Channels_ChannelsCount", "kanavaa");
            ChannelCountText.Text = $"{_displayedChannels.Count} {localizedCountWord}";

            // When nothing is selected after the rebuild, the first row is chosen, which in turn
            // loads its guide.
            if (_displayedChannels.Count > 0 && ChannelsListView.SelectedItem == null)
            {
                ChannelsListView.SelectedIndex = 0;
            }
        }

        private void ChannelSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterAndDisplayChannels();
        }

        private async void Channel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DetailChannelName == null || DetailChannelRef == null || ChannelsListView == null) return;

            // An empty list leaves SelectedItem null, so the details and guide keep showing the
            // previous channel.
            if (ChannelsListView.SelectedItem is EnigmaSuite.Models.Channel c)
            {
                _selectedChannel = c;

                // Päivitetään kanavan tiedot
                DetailChannelName.Text = c.Name;
                DetailChannelRef.Text = c.Id;

                // Haetaan EPG
                var box = EnigmaSuiteState.Instance.ActiveBox;
                // The guide is only requested when the last load marked the box online.
                if (box != null && box.IsOnline)
                {
                    var events = await EnigmaBoxService.Shared.FetchEPGAsync(box.Ip, c.Id, box.Port);
                    EpgListView.ItemsSource = events;
                }
            }
        }

        private void Channel_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // By the time of a double-click the row is selected, so zap uses the channel under the
            // pointer.
            Zap_Click(sender, e);
        }

        private async void Zap_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedChannel == null) return;
            var box = EnigmaSuiteState.Instance.ActiveBox;
            if (box == null || !box.IsOnline) return;

            bool success = await EnigmaBoxService.Shared.ZapToChannelAsync(box.Ip, _selectedChannel.Id);
            if (success)
            {
                EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.IsFinnish ? "Avattu kanava: " + _selectedChannel.Name : "Switched channel: " + _selectedChannel.Name, false);
            }
            else
            {
                EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.IsFinnish ? "Kanavan vaihto epäonnistui" : "Failed to zap to channel", true);
            }
        }

        private void Stream_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedChannel == null) return;
            // Passes the channel Id to the shared state, which starts the media player.
            EnigmaSuiteState.Instance.OpenInVLC(_selectedChannel.Id);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Example: index 3 moves the channel to index 2 and the selection follows it; the
            // order changes only in _displayedChannels, so a new filter or reload rebuilds it from
            // _channels.
            int index = ChannelsListView.SelectedIndex;
            if (index > 0)
            {
                var ch = _displayedChannels[index];
                _displayedChannels.RemoveAt(index);
                _displayedChannels.Insert(index - 1, ch);
                ChannelsListView.SelectedIndex = index - 1;
            }
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            int index = ChannelsListView.SelectedIndex;
            // index >= 0 excludes the no-selection value -1, and the last row cannot move: with 5
            // rows, index 4 stops here.
            if (index >= 0 && index < _displayedChannels.Count - 1)
            {
                var ch = _displayedChannels[index];
                _displayedChannels.RemoveAt(index);
                _displayedChannels.Insert(index + 1, ch);
                ChannelsListView.SelectedIndex = index + 1;
            }
        }

        private void NewBouquet_Click(object sender, RoutedEventArgs e)
        {
            EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.IsFinnish ? "Suosikkilistan luontitoiminto avattu" : "New bouquet dialog opened", false);
        }

        private async void AddTimer_Click(object sender, RoutedEventArgs e)
        {
            // Each guide row's button inherits the row's EPGEvent as its DataContext, which
            // identifies the entry to record.
            if (sender is FrameworkElement fe && fe.DataContext is EPGEvent ev)
            {
                var box = EnigmaSuiteState.Instance.ActiveBox;
                if (box == null) return;

                // The end time is the start plus the duration: begin 1000 with duration 1800 gives
                // end 2800.
                bool success = await EnigmaBoxService.Shared.AddTimerAsync(
                    box.Ip,
                    ev.SRef,
                    ev.BeginTimestamp,
                    ev.BeginTimestamp + ev.Duration,
                    ev.Title,
                    ev.Description,
                    box.Port);

                // The second ShowToast argument is false on success paths and true on failure
                // paths.
                if (success)
                {
                    EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.IsFinnish ? $"Ajastus lisätty: {ev.Title}" : $"Timer added: {ev.Title}", false);
                }
                else
                {
                    EnigmaSuiteState.Instance.ShowToast(LocalizationService.Instance.IsFinnish ? "Ajastuksen lisäys epäonnistui" : "Failed to add timer", true);
                }
            }
        }
    }
}
