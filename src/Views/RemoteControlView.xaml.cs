/*
 * Keeps a now-playing panel in step with the active box from shared state. A DispatcherTimer, the
 * Loaded event and the language-change hook all call RefreshNowPlayingAsync, which fills the
 * status dot, channel, programme and timeline from the box service and then swaps in a screenshot.
 * The click handlers look up the same active box to grab a screenshot, send a TV message or send a
 * remote key, and report results as toasts. The timer runs only between Loaded and Unloaded.
 */
using System.Windows.Controls;
using System.Windows;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace EnigmaSuite.Views;

public partial class RemoteControlView : UserControl
{
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
    /// <summary>
    /// Set on entry and cleared on every exit (the early offline return and the finally block), so
    /// a refresh still awaiting the network makes later ticks return at once instead of stacking
    /// up.
    /// </summary>
    private bool _isRefreshing = false;

    public RemoteControlView()
    {
        InitializeComponent();

        _refreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(8)
        };
        // DispatcherTimer ticks on the UI thread, so code after each await resumes there and can
        // write to the controls directly.
        _refreshTimer.Tick += async (_, _) => await RefreshNowPlayingAsync();

        EnigmaSuite.Services.LocalizationService.Instance.LanguageChanged += () =>
        {
            // Routed through the Dispatcher so the refresh, which writes to controls, starts on
            // the UI thread whichever thread raises LanguageChanged; the call returns at the
            // refresh's first await, not when it finishes.
            Dispatcher.Invoke(async () => await RefreshNowPlayingAsync());
        };

        Loaded += async (_, _) =>
        {
            // The immediate refresh after starting means the panel does not sit empty for the
            // first 8-second interval.
            _refreshTimer.Start();
            await RefreshNowPlayingAsync();
        };

        Unloaded += (_, _) =>
        {
            _refreshTimer.Stop();
        };
    }

    public async Task RefreshNowPlayingAsync()
    {
        // A second caller returns without waiting, so overlapping triggers coalesce into the
        // refresh already running.
        if (_isRefreshing) return;
        _isRefreshing = true;

        var box = EnigmaSuite.State.EnigmaSuiteState.Instance.ActiveBox;
        // This branch lies outside the try/finally, so it must clear the flag itself before
        // returning or every later refresh would be skipped.
        if (box == null || box.IsOnline == false)
        {
            BoxStatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)); // Red
            // Uses the box's name when a box exists but is offline; the localized placeholder
            // appears only when there is no box at all.
            BoxNameText.Text = box?.Name ?? (EnigmaSuite.Services.LocalizationService.Instance.IsFinnish ? "Ei aktiivista boksia" : "No active box");
            CurrentChannelText.Text = EnigmaSuite.Services.LocalizationService.Instance.GetString("Remote_NoConnection", "");
            CurrentTitleText.Text = "";
            CurrentDescText.Text = "";
            NoPreviewPanel.Visibility = Visibility.Visible;
            LiveImage.Source = null;
            _isRefreshing = false;
            return;
        }

        BoxStatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)); // Green
        BoxNameText.Text = box.Name;

        try
        {
            // 1. Query EPG & Active Channel
            var (channelName, title, desc, beginTimestamp, durationSecs) = await EnigmaSuite.Services.EnigmaBoxService.Shared.FetchNowPlayingAsync(box.Ip);

            CurrentChannelText.Text = string.IsNullOrEmpty(channelName) ? EnigmaSuite.Services.LocalizationService.Instance.GetString("Remote_NoActiveChannel", "") : channelName;
            CurrentTitleText.Text = string.IsNullOrEmpty(title) ? EnigmaSuite.Services.LocalizationService.Instance.GetString("Remote_NoEpgData", "") : title;
            CurrentDescText.Text = desc;

            // Both values must be positive to draw a timeline. Example: start 1000, duration 3600,
            // now 1900 gives elapsed 900 and a fraction of 0.25; a start in the future clamps to
            // 0, and an overrun clamps to 1.
            if (durationSecs > 0 && beginTimestamp > 0)
            {
                var epochNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var elapsed = Math.Max(0, epochNow - beginTimestamp);
                double pct = Math.Min(1.0, Math.Max(0.0, elapsed / durationSecs));
                TimelineProgress.Value = pct;

                StartTimeText.Text = DateTimeOffset.FromUnixTimeSeconds((long)beginTimestamp).ToLocalTime().ToString("HH:mm");
                // End time is the start plus the duration, shown in local time.
                EndTimeText.Text = DateTimeOffset.FromUnixTimeSeconds((long)beginTimestamp).ToLocalTime().AddSeconds(durationSecs).ToString("HH:mm");
            }
            else
            {
                TimelineProgress.Value = 0;
                StartTimeText.Text = "";
                EndTimeText.Text = "";
            }

            // 2. Fetch live screenshot
            var screenshot = await EnigmaSuite.Services.EnigmaBoxService.Shared.GrabScreenshotAsync(box.Ip);
            // A null screenshot keeps the last image shown; the placeholder returns only if no
            // image was ever loaded.
            if (screenshot != null)
            {
                LiveImage.Source = screenshot;
                NoPreviewPanel.Visibility = Visibility.Hidden;
            }
            else
            {
                if (LiveImage.Source == null)
                {
                    NoPreviewPanel.Visibility = Visibility.Visible;
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Runs after success or a swallowed exception, so fields already written before a
            // failure stay on screen.
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// Checks only that a box exists, not IsOnline; on a null screenshot nothing changes and no
    /// toast is shown.
    /// </summary>
    private async void RefreshScreenshot_Click(object sender, RoutedEventArgs e)
    {
        var box = EnigmaSuite.State.EnigmaSuiteState.Instance.ActiveBox;
        if (box == null) return;

        var screenshot = await EnigmaSuite.Services.EnigmaBoxService.Shared.GrabScreenshotAsync(box.Ip);
        if (screenshot != null)
        {
            LiveImage.Source = screenshot;
            NoPreviewPanel.Visibility = Visibility.Hidden;
            EnigmaSuite.State.EnigmaSuiteState.Instance.ShowToast(EnigmaSuite.Services.LocalizationService.Instance.IsFinnish ? "Ruutukaappaus päivitetty!" : "Screenshot updated!");
        }
    }

    private void SendMessage_Click(object sender, RoutedEventArgs e)
    {
        var box = EnigmaSuite.State.EnigmaSuiteState.Instance.ActiveBox;
        if (box == null || box.IsOnline == false)
        {
            EnigmaSuite.State.EnigmaSuiteState.Instance.ShowToast(EnigmaSuite.Services.LocalizationService.Instance.IsFinnish ? "Laite ei ole linjoilla" : "Device is not online", true);
            return;
        }

        var dlg = new EnigmaSuite.Dialogs.SendMessageDialog
        {
            Owner = Window.GetWindow(this)
        };
        // The box was captured before the dialog opened, so the message goes to the box that was
        // active when the button was clicked.
        if (dlg.ShowDialog() == true)
        {
            // The send runs off the UI thread, and the toast is marshalled back with
            // Dispatcher.Invoke because ShowToast is called from the worker.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                bool success = await EnigmaSuite.Services.EnigmaBoxService.Shared.SendMessageToTVAsync(box.Ip, dlg.MessageText, dlg.TimeoutSeconds);
                Dispatcher.Invoke(() =>
                {
                    if (success)
                    {
                        EnigmaSuite.State.EnigmaSuiteState.Instance.ShowToast(EnigmaSuite.Services.LocalizationService.Instance.IsFinnish ? "Viesti lähetetty televisioon!" : "Message sent to TV!");
                    }
                    else
                    {
                        EnigmaSuite.State.EnigmaSuiteState.Instance.ShowToast(EnigmaSuite.Services.LocalizationService.Instance.IsFinnish ? "Viestin lähetys epäonnistui" : "Failed to send message", true);
                    }
                });
            });
        }
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        // Each key button carries its key name in Tag; a sender without a string Tag is ignored.
        if (sender is not System.Windows.FrameworkElement el || el.Tag is not string keyName) return;

        var box = EnigmaSuite.State.EnigmaSuiteState.Instance.ActiveBox;
        if (box == null || box.IsOnline == false)
        {
            EnigmaSuite.State.EnigmaSuiteState.Instance.ShowToast(EnigmaSuite.Services.LocalizationService.Instance.IsFinnish ? "Ei aktiivista laitetta" : "No active device", true);
            return;
        }

        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            bool success = await EnigmaSuite.Services.EnigmaBoxService.Shared.SendRemoteKeyAsync(box.Ip, keyName);
            // Successful presses stay silent; only failures raise a toast naming the key.
            if (!success)
            {
                Dispatcher.Invoke(() => EnigmaSuite.State.EnigmaSuiteState.Instance.ShowToast((EnigmaSuite.Services.LocalizationService.Instance.IsFinnish ? "Painallus epäonnistui: " : "Key press failed: ") + keyName, true));
            }
        });
    }
}
