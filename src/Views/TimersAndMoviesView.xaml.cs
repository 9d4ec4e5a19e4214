/*
 * Code-behind that loads, filters and deletes one of three lists from the active receiver:
 * scheduled timers, automatic recording rules or recordings. Loading, visibility, language
 * changes, an active-box change, a sub-tab switch, the Refresh button and each successful delete
 * all lead to RefreshCurrentTabAsync. That method fetches only the checked tab's list into its
 * field, then calls the matching filter method. Typing in the search box re-filters that cached
 * list without fetching again. The empty panel is shared: it shows the no-box, connection-error
 * and no-results messages for all three tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EnigmaSuite.Models;
using EnigmaSuite.State;

namespace EnigmaSuite.Views
{
    public partial class TimersAndMoviesView : UserControl
    {
        /// <summary>
        /// Each list holds the last fetch for its tab, and the search filters it locally. A list
        /// stays as it was until its own tab is refreshed again, so switching tabs does not clear
        /// the other lists.
        /// </summary>
        private List<EnigmaTimer> _timers = [];
        private List<AutoTimerRule> _autoTimers = [];
        private List<EnigmaMovie> _movies = [];
        /// <summary>
        /// Counts refreshes; a fetch that ends after a later refresh started drops its result.
        /// </summary>
        private int _refreshCount;

        public TimersAndMoviesView()
        {
            InitializeComponent();
            
            // Refreshing on a language change rebuilds the empty-panel texts, which are looked up
            // with GetString on each refresh. Dispatcher.Invoke moves the work onto this control's
            // thread.
            Services.LocalizationService.Instance.LanguageChanged += () => 
            {
                Dispatcher.Invoke(async () => await RefreshCurrentTabAsync());
            };
            
            // Loaded and IsVisibleChanged can both fire when the view first appears, so two
            // fetches may run one after the other.
            Loaded += async (_, _) => await RefreshCurrentTabAsync();
            IsVisibleChanged += async (_, e) => { if (IsVisible) await RefreshCurrentTabAsync(); };
            
            // A box switch refreshes only while the view is visible. A hidden view catches up
            // through IsVisibleChanged when it is shown again.
            State.EnigmaSuiteState.Instance.PropertyChanged += async (s, e) => {
                if (e.PropertyName == nameof(State.EnigmaSuiteState.ActiveBox))
                {
                    await Dispatcher.InvokeAsync(async () => {
                        if (IsVisible) await RefreshCurrentTabAsync();
                    });
                }
            };
        }

        /// <summary>
        /// The XAML sets IsChecked on TabTimersRadio, so Checked fires while InitializeComponent is
        /// still parsing, before the list views exist. The null guard turns that first call into a
        /// no-op. Only the newly checked radio raises Checked.
        /// </summary>
        private async void SubTab_Checked(object sender, RoutedEventArgs e)
        {
            if (TimersListView == null || AutoTimersListView == null || MoviesListView == null || TabTimersRadio == null || TabAutoTimersRadio == null || TabMoviesRadio == null)
                return;

            // The radios share one GroupName, so exactly one list view stays visible.
            TimersListView.Visibility = TabTimersRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            AutoTimersListView.Visibility = TabAutoTimersRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            MoviesListView.Visibility = TabMoviesRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            
            await RefreshCurrentTabAsync();
        }

        /// <summary>
        /// With no active box, only the no-box message is shown and the list views are not changed.
        /// The empty panel has a higher ZIndex, so it covers whatever items they still hold. Each
        /// filter method sets the final empty state; the progress bar is hidden in every outcome.
        /// </summary>
        public async Task RefreshCurrentTabAsync()
        {
            if (LoadingProgressBar == null || EmptyPanel == null || TabTimersRadio == null || TabAutoTimersRadio == null || TabMoviesRadio == null)
                return;

            int refresh = ++_refreshCount;
            var box = EnigmaSuiteState.Instance.ActiveBox;
            if (box == null)
            {
                ShowEmpty(Services.LocalizationService.Instance.GetString("Common_NoActiveBox"), Services.LocalizationService.Instance.GetString("Timers_NoBoxDesc"));
                return;
            }

            LoadingProgressBar.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Collapsed;

            try
            {
                if (TabTimersRadio.IsChecked == true)
                {
                    var timers = await Services.EnigmaBoxService.Shared.FetchTimersAsync(box.Ip, box.Port);
                    if (refresh != _refreshCount) return;
                    _timers = timers;
                    FilterTimers();
                }
                else if (TabAutoTimersRadio.IsChecked == true)
                {
                    var autoTimers = await Services.EnigmaBoxService.Shared.FetchAutoTimersAsync(box.Ip, box.Port);
                    if (refresh != _refreshCount) return;
                    _autoTimers = autoTimers;
                    FilterAutoTimers();
                }
                else if (TabMoviesRadio.IsChecked == true)
                {
                    var movies = await Services.EnigmaBoxService.Shared.FetchMoviesAsync(box.Ip, box.Port);
                    if (refresh != _refreshCount) return;
                    _movies = movies;
                    FilterMovies();
                }
                // This line is reached only when the fetch did not throw and no later refresh
                // overtook it. It also runs if no radio is checked, in which case nothing was
                // fetched.
                box.IsOnline = true;
            }
            catch (Exception ex)
            {
                // On failure, the cached list and ItemsSource keep their earlier content under the
                // panel. The message joins the localized host:port text with the exception
                // message; a failure that a later refresh overtook shows nothing.
                if (refresh != _refreshCount) return;
                ShowEmpty(Services.LocalizationService.Instance.GetString("Common_NoConnection"), (Services.LocalizationService.Instance.IsFinnish ? $"Boksiin ({box.Ip}:{box.Port}) ei saatu yhteyttä.\n" : $"Could not connect to box ({box.Ip}:{box.Port}).\n") + ex.Message);
            }
            finally
            {
                LoadingProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        private void FilterTimers()
        {
            if (SearchTextBox == null || TimersListView == null || EmptyPanel == null) return;
            var query = SearchTextBox.Text?.Trim() ?? string.Empty;
            // The query is trimmed, and an empty query binds the whole cached list. Otherwise Name
            // or Description must contain the query, ignoring case. For example, "  news " becomes
            // "news" and matches a timer named "BBC News". A count of zero covers both an empty
            // fetch and a search with no hits.
            var filtered = string.IsNullOrEmpty(query) ? _timers : _timers.Where(t => t.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            TimersListView.ItemsSource = filtered;
            
            if (filtered.Count == 0)
                ShowEmpty(Services.LocalizationService.Instance.GetString("Timers_EmptyTimersTitle"), Services.LocalizationService.Instance.GetString("Timers_EmptyTimersDesc"));
            else
                EmptyPanel.Visibility = Visibility.Collapsed;
        }

        private void FilterAutoTimers()
        {
            if (SearchTextBox == null || AutoTimersListView == null || EmptyPanel == null) return;
            var query = SearchTextBox.Text?.Trim() ?? string.Empty;
            // Rules are matched on Name or Match, the two fields the rule template displays.
            var filtered = string.IsNullOrEmpty(query) ? _autoTimers : _autoTimers.Where(r => r.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || r.Match.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            AutoTimersListView.ItemsSource = filtered;
            
            if (filtered.Count == 0)
                ShowEmpty(Services.LocalizationService.Instance.GetString("Timers_EmptyAutoTimersTitle"), Services.LocalizationService.Instance.GetString("Timers_EmptyAutoTimersDesc"));
            else
                EmptyPanel.Visibility = Visibility.Collapsed;
        }

        private void FilterMovies()
        {
            if (SearchTextBox == null || MoviesListView == null || EmptyPanel == null) return;
            var query = SearchTextBox.Text?.Trim() ?? string.Empty;
            // Recordings are matched on Name or Description, the same way as timers.
            var filtered = string.IsNullOrEmpty(query) ? _movies : _movies.Where(m => m.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || m.Description.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            MoviesListView.ItemsSource = filtered;
            
            if (filtered.Count == 0)
                ShowEmpty(Services.LocalizationService.Instance.GetString("Timers_EmptyMoviesTitle"), Services.LocalizationService.Instance.GetString("Timers_EmptyMoviesDesc"));
            else
                EmptyPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only the panel is shown; the lists are not cleared. Each part is null-checked because
        /// ShowEmpty can run from RefreshCurrentTabAsync before its guarded controls are known to
        /// exist.
        /// </summary>
        private void ShowEmpty(string title, string desc)
        {
            if (EmptyTitleText != null) EmptyTitleText.Text = title;
            if (EmptyDescText != null) EmptyDescText.Text = desc;
            if (EmptyPanel != null) EmptyPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only the visible tab is re-filtered, and nothing is fetched, so text typed during a
        /// fetch applies once that fetch calls its filter.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TabTimersRadio == null || TabAutoTimersRadio == null || TabMoviesRadio == null) return;
            if (TabTimersRadio.IsChecked == true) FilterTimers();
            else if (TabAutoTimersRadio.IsChecked == true) FilterAutoTimers();
            else if (TabMoviesRadio.IsChecked == true) FilterMovies();
        }

        /// <summary>
        /// This is an async void event handler, so an exception thrown after the await is not
        /// caught here.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshCurrentTabAsync();

        // ── Interaction Actions ──

        private async void DeleteTimer_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the list item its template row was built for. Clicks
            // from anything else are ignored.
            if (sender is FrameworkElement el && el.DataContext is EnigmaTimer timer)
            {
                var box = EnigmaSuiteState.Instance.ActiveBox;
                if (box == null) return;

                var isFi = Services.LocalizationService.Instance.IsFinnish;
                // Any answer other than Yes leaves the timer untouched.
                var confirm = MessageBox.Show(isFi ? $"Haluatko varmasti poistaa ajastuksen '{timer.Name}'?" : $"Are you sure you want to delete timer '{timer.Name}'?", isFi ? "Vahvista poisto" : "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm == MessageBoxResult.Yes)
                {
                    // The timer is identified to the box by SRef together with Begin and End, not
                    // by its name.
                    var success = await Services.EnigmaBoxService.Shared.DeleteTimerAsync(box.Ip, timer.SRef, timer.Begin, timer.End, box.Port);
                    if (success)
                    {
                        EnigmaSuiteState.Instance.ShowToast(isFi ? $"Ajastus poistettu: {timer.Name}" : $"Timer deleted: {timer.Name}");
                        // The refresh fetches the checked tab, which is the timers tab, because
                        // this button only exists in that list.
                        await RefreshCurrentTabAsync();
                    }
                    else
                    {
                        EnigmaSuiteState.Instance.ShowToast(isFi ? "Poisto epäonnistui" : "Deletion failed", isError: true);
                    }
                }
            }
        }

        private async void DeleteAutoTimer_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is AutoTimerRule rule)
            {
                var box = EnigmaSuiteState.Instance.ActiveBox;
                if (box == null) return;

                var isFi = Services.LocalizationService.Instance.IsFinnish;
                var confirm = MessageBox.Show(isFi ? $"Haluatko varmasti poistaa säännön '{rule.Name}'?" : $"Are you sure you want to delete rule '{rule.Name}'?", isFi ? "Vahvista poisto" : "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm == MessageBoxResult.Yes)
                {
                    // A rule is removed by its RuleId alone.
                    var success = await Services.EnigmaBoxService.Shared.DeleteAutoTimerAsync(box.Ip, rule.RuleId, box.Port);
                    if (success)
                    {
                        EnigmaSuiteState.Instance.ShowToast(isFi ? "AutoTimer-sääntö poistettu" : "AutoTimer rule deleted");
                        await RefreshCurrentTabAsync();
                    }
                    else
                    {
                        EnigmaSuiteState.Instance.ShowToast(isFi ? "Poisto epäonnistui" : "Deletion failed", isError: true);
                    }
                }
            }
        }

        private void PlayMovie_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is EnigmaMovie movie)
            {
                // No active-box check is made here; the recording's Id is passed on as it is.
                EnigmaSuiteState.Instance.OpenInVLC(movie.Id);
            }
        }

        private async void DeleteMovie_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement el && el.DataContext is EnigmaMovie movie)
            {
                var box = EnigmaSuiteState.Instance.ActiveBox;
                if (box == null) return;

                var isFi = Services.LocalizationService.Instance.IsFinnish;
                // A Warning icon marks this delete, which removes the recording from the box
                // itself.
                var confirm = MessageBox.Show(isFi ? $"Haluatko varmasti poistaa tallenteen '{movie.Name}' boksista?" : $"Are you sure you want to delete recording '{movie.Name}' from box?", isFi ? "Vahvista poisto" : "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm == MessageBoxResult.Yes)
                {
                    // Like the other deletes, a false result only raises an error toast and leaves
                    // the list as it was.
                    var success = await Services.EnigmaBoxService.Shared.DeleteMovieAsync(box.Ip, movie.Id, box.Port);
                    if (success)
                    {
                        EnigmaSuiteState.Instance.ShowToast(isFi ? $"Tallenne poistettu: {movie.Name}" : $"Recording deleted: {movie.Name}");
                        await RefreshCurrentTabAsync();
                    }
                    else
                    {
                        EnigmaSuiteState.Instance.ShowToast(isFi ? "Poisto epäonnistui" : "Deletion failed", isError: true);
                    }
                }
            }
        }
    }
}
