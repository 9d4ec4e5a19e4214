/*
 * Single shared state object for the WPF views. It raises PropertyChanged for its bound properties
 * and saves the box list to boxes.json, and the tab, language and active box id to prefs.json,
 * under the user's application data folder. The constructor reads preferences first, hands the
 * language to LocalizationService, then loads boxes, which selects the active box and starts a
 * background refresh and network scan. Setting ActiveBox saves its id and starts a details query,
 * and a 15-second DispatcherTimer repeats that query. Network results are applied on the UI
 * dispatcher, because Boxes is an ObservableCollection bound to the views.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using EnigmaSuite.Models;
using EnigmaSuite.Services;

namespace EnigmaSuite.State;

public class EnigmaSuiteState : INotifyPropertyChanged
{
    private static EnigmaSuiteState? _instance;
    /// <summary>
    /// Created on first read and returned on every later read.
    /// </summary>
    public static EnigmaSuiteState Instance => _instance ??= new EnigmaSuiteState();

    public EnigmaSuiteState()
    {
        // Preferences load before boxes and write the backing fields directly. This way the saved
        // tab and language are in place without firing a save or a change event.
        LoadPreferences();
        LocalizationService.Instance.Initialize(_language);
        // LoadBoxes sets ActiveBox, which writes activeBoxId back to prefs.json and starts a
        // details query for that box.
        LoadBoxes();

        _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Each tick queries only the active box, and does nothing while ActiveBox is null.
        _heartbeatTimer.Tick += async (_, _) =>
        {
            if (ActiveBox != null)
            {
                await RefreshBoxDetailsAsync(ActiveBox);
            }
        };
        _heartbeatTimer.Start();
    }

    private ObservableCollection<EnigmaBox> _boxes = new();
    public ObservableCollection<EnigmaBox> Boxes
    {
        get => _boxes;
        set => SetProperty(ref _boxes, value);
    }

    private EnigmaBox? _activeBox;
    public EnigmaBox? ActiveBox
    {
        get => _activeBox;
        set
        {
            // Only a real change, judged by Equals (reference equality for EnigmaBox), saves the
            // id and starts a query. Setting null removes activeBoxId from prefs.
            if (SetProperty(ref _activeBox, value))
            {
                SaveActiveBoxId();
                if (_activeBox != null)
                    _ = RefreshBoxDetailsAsync(_activeBox);
            }
        }
    }

    private readonly DispatcherTimer _heartbeatTimer;

    private NavigationTab _selectedTab = NavigationTab.Remote;
    public NavigationTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (SetProperty(ref _selectedTab, value))
            {
                SaveSelectedTab();
            }
        }
    }

    private string? _pendingPackagePath;
    public string? PendingPackagePath
    {
        get => _pendingPackagePath;
        set => SetProperty(ref _pendingPackagePath, value);
    }

    // Toast functionality
    private string _toastMessage = string.Empty;
    public string ToastMessage
    {
        get => _toastMessage;
        set
        {
            if (SetProperty(ref _toastMessage, value))
            {
                // HasToast is computed, so its change has to be raised by hand whenever
                // ToastMessage changes.
                OnPropertyChanged(nameof(HasToast));
            }
        }
    }

    public bool HasToast => !string.IsNullOrEmpty(ToastMessage);

    private bool _toastIsError;
    public bool ToastIsError
    {
        get => _toastIsError;
        set => SetProperty(ref _toastIsError, value);
    }
    
    private CancellationTokenSource? _toastCts;

    /// <summary>
    /// Cancelling the previous token stops an older delay from clearing a newer message. Errors
    /// stay 5 seconds and other notices 3. After the delay the message is cleared only if it is
    /// still the same text. Example: toast A at 0 s, then toast B at 1 s, cancels A's delay, and B
    /// is cleared at 4 s.
    /// </summary>
    public void ShowToast(string message, bool isError = false)
    {
        _toastCts?.Cancel();
        _toastCts = new CancellationTokenSource();
        var token = _toastCts.Token;

        ToastMessage = message;
        ToastIsError = isError;

        double durationSec = isError ? 5.0 : 3.0;
        _ = Task.Run(async () =>
        {
            try
            {
                // A cancelled delay throws, and the empty catch below swallows it, so a replaced
                // toast ends silently.
                await Task.Delay(TimeSpan.FromSeconds(durationSec), token);
                if (!token.IsCancellationRequested)
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        if (ToastMessage == message)
                        {
                            ToastMessage = string.Empty;
                        }
                    });
                }
            }
            catch { }
        }, token);
    }

    // Discovery status
    private bool _isDiscovering = false;
    public bool IsDiscovering
    {
        get => _isDiscovering;
        set => SetProperty(ref _isDiscovering, value);
    }

    // ── Language / localisation ──────────────────────────────────────────

    private string _language = "auto";
    public string Language
    {
        get => _language;
        set
        {
            if (SetProperty(ref _language, value))
            {
                SaveLanguage();
                LocalizationService.Instance.SetLanguage(_language, true);
            }
        }
    }

    // ── Persistence ──────────────────────────────────────────────────────

    private static string AppDataDir
    {
        // Creates the folder on every read when it is missing, so the file paths below can be
        // written without a separate setup step.
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EnigmaSuite");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string BoxesFilePath => Path.Combine(AppDataDir, "boxes.json");
    private static string PrefsFilePath => Path.Combine(AppDataDir, "prefs.json");

    /// <summary>
    /// Reads only selectedTab and language; activeBoxId is read later by LoadBoxes. An unknown tab
    /// name, a blank language, a missing file or malformed JSON each leave the defaults Remote and
    /// "auto".
    /// </summary>
    private void LoadPreferences()
    {
        try
        {
            if (File.Exists(PrefsFilePath))
            {
                string json = File.ReadAllText(PrefsFilePath);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("selectedTab", out var tabEl) &&
                    Enum.TryParse<NavigationTab>(tabEl.GetString(), out var savedTab))
                {
                    _selectedTab = savedTab;
                }
                if (doc.RootElement.TryGetProperty("language", out var langEl) &&
                    langEl.GetString() is string savedLang && !string.IsNullOrWhiteSpace(savedLang))
                {
                    _language = savedLang;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Each save reads the whole prefs map, changes one key and writes it all back, so language,
    /// selectedTab and activeBoxId survive each other's saves. An unreadable file is replaced by a
    /// map holding only this key.
    /// </summary>
    private void SaveLanguage()
    {
        try
        {
            var prefs = new Dictionary<string, string>();
            if (File.Exists(PrefsFilePath))
            {
                try { prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PrefsFilePath)) ?? prefs; } catch { }
            }
            prefs["language"] = Language;
            File.WriteAllText(PrefsFilePath, JsonSerializer.Serialize(prefs));
        }
        catch { }
    }

    private void SaveSelectedTab()
    {
        try
        {
            var prefs = new Dictionary<string, string>();
            if (File.Exists(PrefsFilePath))
            {
                try { prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PrefsFilePath)) ?? prefs; } catch { }
            }
            prefs["selectedTab"] = SelectedTab.ToString();
            File.WriteAllText(PrefsFilePath, JsonSerializer.Serialize(prefs));
        }
        catch { }
    }

    private void SaveActiveBoxId()
    {
        try
        {
            var prefs = new Dictionary<string, string>();
            if (File.Exists(PrefsFilePath))
            {
                try { prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PrefsFilePath)) ?? prefs; } catch { }
            }
            // A null ActiveBox removes the key, so the next start falls back to the first box.
            if (ActiveBox != null)
                prefs["activeBoxId"] = ActiveBox.Id.ToString();
            else
                prefs.Remove("activeBoxId");
            File.WriteAllText(PrefsFilePath, JsonSerializer.Serialize(prefs));
        }
        catch { }
    }

    public void LoadBoxes()
    {
        try
        {
            if (File.Exists(BoxesFilePath))
            {
                string json = File.ReadAllText(BoxesFilePath);
                var list = JsonSerializer.Deserialize<List<EnigmaBox>>(json);
                if (list != null && list.Count > 0)
                {
                    // Auto-prune dummy passive entries with "Enigma2" default name/model and no tuners
                    var validated = list
                        .Where(b => !(b.Name == "Enigma2" && b.Model == "Enigma2" && (b.Tuners == null || b.Tuners.Count == 0)))
                        .ToList();

                    // If every entry is a placeholder, the unfiltered list is kept. For example,
                    // three entries all named and modelled Enigma2 with no tuners stay as three
                    // boxes.
                    Boxes = new ObservableCollection<EnigmaBox>(validated.Count > 0 ? validated : list);
                }
            }
        }
        catch { }

        // Restore last active box
        string? savedBoxId = null;
        if (File.Exists(PrefsFilePath))
        {
            try
            {
                string prefsJson = File.ReadAllText(PrefsFilePath);
                var prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(prefsJson);
                if (prefs != null && prefs.TryGetValue("activeBoxId", out var idStr))
                    savedBoxId = idStr;
            }
            catch { }
        }

        // A saved id that matches no box, such as one that was deleted, falls back to the first
        // box. With no boxes, ActiveBox becomes null.
        if (savedBoxId != null && Guid.TryParse(savedBoxId, out var parsedId))
        {
            ActiveBox = Boxes.FirstOrDefault(b => b.Id == parsedId) ?? Boxes.FirstOrDefault();
        }
        else
        {
            ActiveBox = Boxes.FirstOrDefault();
        }

        // Automatically trigger network discovery and refresh on startup
        _ = Task.Run(async () =>
        {
            // Runs on a thread-pool thread. With no saved boxes only the scan runs; otherwise each
            // box is refreshed one after another, then the scan runs.
            if (Boxes.Count == 0)
            {
                await AutoDiscoverBoxesAsync(false);
            }
            else
            {
                // Silently update reachability and device info for all saved boxes
                var currentBoxes = Boxes.ToList();
                foreach (var b in currentBoxes)
                {
                    await RefreshBoxDetailsAsync(b);
                }
                // Run full network scan on startup silently to discover new boxes
                await AutoDiscoverBoxesAsync(false);
            }
        });
    }

    public void SaveBoxes()
    {
        try
        {
            var list = Boxes.ToList();
            string json = JsonSerializer.Serialize(list, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(BoxesFilePath, json);
        }
        catch { }
        // Every add, edit, delete and discovery merge ends here, so this is where the views that
        // draw the list (the Box Manager cards) hear that it changed.
        OnPropertyChanged(nameof(Boxes));
    }

    // ── Network & Box Management ─────────────────────────────────────────

    public async Task AutoDiscoverBoxesAsync(bool showFeedback = true)
    {
        // The scan result is merged into Boxes by IP address on the UI dispatcher, and then the
        // list is saved. Notices appear only when showFeedback is true, and startup passes false.
        IsDiscovering = true;
        if (showFeedback)
        {
            ShowToast(
                LocalizationService.Instance.IsFinnish ?
                "Etsitään Enigma2-laitteita lähiverkosta..." :
                "Searching for Enigma2 devices on local network...");
        }

        var found = await EnigmaBoxService.Shared.DiscoverNetworkBoxesAsync();
        
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // 1. Prune dummy passive entries
            var passiveToRemove = Boxes.Where(b => b.Name == "Enigma2" && b.Model == "Enigma2" && (b.Tuners == null || b.Tuners.Count == 0) && !found.Any(f => f.Ip == b.Ip)).ToList();
            // A placeholder whose IP answered the scan is kept and updated below. The matches are
            // copied to a list first, because removing from Boxes while enumerating it would
            // throw.
            foreach (var b in passiveToRemove)
            {
                Boxes.Remove(b);
            }

            // 2. Integrate discovered networks boxes
            foreach (var d in found)
            {
                // Matching is by IP ignoring case, not by Id, so a discovered box with a saved IP
                // merges into the saved entry and keeps its Id and Port.
                var existing = Boxes.FirstOrDefault(b => b.Ip.Equals(d.Ip, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    Boxes.Add(d);
                }
                else
                {
                    existing.IsOnline = true;
                    existing.Model = d.Model;
                    existing.Distro = d.Distro;
                    existing.Tuners = d.Tuners;
                    // The saved name wins unless it is blank, equals the IP, or is the placeholder
                    // Enigma2. For example, a box added without a name, whose Name AddBox set to
                    // its IP, takes the discovered name.
                    if (string.IsNullOrWhiteSpace(existing.Name) || existing.Name == existing.Ip || existing.Name == "Enigma2")
                    {
                        existing.Name = d.Name;
                    }
                }
            }

            // Automatically select first discovered/online box if active box is missing or passive
            if (ActiveBox == null || !ActiveBox.IsOnline)
            {
                // Prefers the first online box in list order. If none is online it takes the first
                // box, or null when the list is empty.
                ActiveBox = Boxes.FirstOrDefault(b => b.IsOnline) ?? Boxes.FirstOrDefault();
            }

            SaveBoxes();
            IsDiscovering = false;

            if (showFeedback)
            {
                // found.Count includes boxes merged into saved entries, not only new ones.
                if (found.Count == 0)
                {
                    ShowToast(
                        LocalizationService.Instance.IsFinnish ?
                        "Lähiverkosta ei löytynyt Enigma2-laitteita." :
                        "No Enigma2 devices found on local network.",
                        true);
                }
                else
                {
                    ShowToast(
                        LocalizationService.Instance.IsFinnish ?
                        $"Verkkohaku valmis: Löytyi {found.Count} Enigma2-laitetta!" :
                        $"Network scan complete: Found {found.Count} Enigma2 devices!");
                }
            }
        });
    }

    /// <summary>
    /// An IP that is blank after trimming adds nothing and shows no notice, and a blank name uses
    /// the IP. An IP already in the list gets a second entry with its own Id.
    /// </summary>
    public void AddBox(string name, string ip, int port = 80)
    {
        string cleanIp = ip.Trim();
        string cleanName = name.Trim();

        if (string.IsNullOrEmpty(cleanIp)) return;

        var newBox = new EnigmaBox
        {
            Name = string.IsNullOrEmpty(cleanName) ? cleanIp : cleanName,
            Ip = cleanIp,
            Port = port
        };
        Boxes.Add(newBox);
        ActiveBox = newBox;
        SaveBoxes();

        ShowToast(LocalizationService.Instance.IsFinnish ? "Boksi lisätty: " + newBox.Name : "Box added: " + newBox.Name);
        _ = RefreshBoxDetailsAsync(newBox);
    }

    /// <summary>
    /// Replaces the entry with the same Id at its index, so list order is kept. An unknown Id does
    /// nothing and shows no notice. For the active box, PropertyChanged(ActiveBox) is raised and a
    /// details query started, since the edit may hand in the same object, which the setter ignores.
    /// </summary>
    public void UpdateBox(EnigmaBox updated)
    {
        var existing = Boxes.FirstOrDefault(b => b.Id == updated.Id);
        if (existing != null)
        {
            int idx = Boxes.IndexOf(existing);
            Boxes[idx] = updated;
            if (ActiveBox?.Id == updated.Id)
            {
                _activeBox = updated;
                OnPropertyChanged(nameof(ActiveBox));
                _ = RefreshBoxDetailsAsync(updated);
            }
            SaveBoxes();
            ShowToast(LocalizationService.Instance.IsFinnish ? "Boksin tiedot päivitetty" : "Box details updated");
        }
    }

    /// <summary>
    /// Removes by reference but checks the active box by Id. When the active box goes, the first
    /// remaining box becomes active, or null when none remain.
    /// </summary>
    public void DeleteBox(EnigmaBox box)
    {
        Boxes.Remove(box);
        if (ActiveBox?.Id == box.Id)
        {
            ActiveBox = Boxes.FirstOrDefault();
        }
        SaveBoxes();
        ShowToast(LocalizationService.Instance.IsFinnish ? "Boksi poistettu: " + box.Name : "Box removed: " + box.Name);
    }

    /// <summary>
    /// Queries the box over the network, then applies the result on the dispatcher to the entry in
    /// Boxes with the same Id, so a box deleted meanwhile is skipped. An empty model, distro or
    /// tuner list keeps the old value, while IsOnline is always overwritten. EnigmaBox raises no
    /// change events, so for the active box PropertyChanged(ActiveBox) is raised by hand to make
    /// bindings re-read its fields, only when the query changed its IsOnline, Model or Distro.
    /// </summary>
    public async Task RefreshBoxDetailsAsync(EnigmaBox box)
    {
        var info = await EnigmaBoxService.Shared.QueryBoxInfoAsync(box.Ip, box.Port);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var existing = Boxes.FirstOrDefault(b => b.Id == box.Id);
            if (existing != null)
            {
                var (wasOnline, oldModel, oldDistro) = (existing.IsOnline, existing.Model, existing.Distro);
                existing.IsOnline = info.IsValid;
                if (!string.IsNullOrEmpty(info.Model)) existing.Model = info.Model;
                if (!string.IsNullOrEmpty(info.Distro)) existing.Distro = info.Distro;
                if (info.Tuners.Count > 0) existing.Tuners = info.Tuners;
                
                if (ActiveBox?.Id == existing.Id && (wasOnline != existing.IsOnline
                    || oldModel != existing.Model || oldDistro != existing.Distro))
                {
                    OnPropertyChanged(nameof(ActiveBox));
                }
            }
        });
    }

    // ── VLC Player Integration ───────────────────────────────────────────
    public void OpenInVLC(string sRef)
    {
        bool isEn = !LocalizationService.Instance.IsFinnish;
        if (ActiveBox == null)
        {
            ShowToast(isEn ? "No active box for streaming" : "Ei aktiivista boksia striimaukseen", true);
            return;
        }

        string streamUrl = ActiveBox.StreamUrl(sRef);

        // Try common VLC paths first
        string[] vlcPaths = {
            @"C:\Program Files\VideoLAN\VLC\vlc.exe",
            @"C:\Program Files (x86)\VideoLAN\VLC\vlc.exe"
        };

        bool launched = false;
        // The fixed install paths are tried in order. The first that exists and starts wins, and a
        // failed start falls through to the next path.
        foreach (string vlcPath in vlcPaths)
        {
            if (File.Exists(vlcPath))
            {
                try
                {
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = vlcPath,
                        UseShellExecute = false
                    };
                    startInfo.ArgumentList.Add(streamUrl);
                    System.Diagnostics.Process.Start(startInfo);
                    launched = true;
                    ShowToast(isEn ? "Opening in VLC..." : "Avataan VLC-toistimeen...");
                    break;
                }
                catch { }
            }
        }

        // If no path existed or every start failed, the URL goes to the shell, which opens it with
        // the system's handler for http. Only this last attempt reports its error.
        if (!launched)
        {
            // Fallback to default URL handler
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = streamUrl,
                    UseShellExecute = true
                });
                ShowToast(isEn ? "Opening in default player..." : "Avataan oletustoistimessa...");
            }
            catch (Exception ex)
            {
                ShowToast((isEn ? "Failed to open stream: " : "Striimin avaus epäonnistui: ") + ex.Message, true);
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing when the values are equal by Equals. Setters use the
        // return value to save only on real changes.
        if (Equals(storage, value)) return false;
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
