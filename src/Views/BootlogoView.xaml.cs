/*
 * Builds a boot splash file from one of two sources and sends it to disk or to the active
 * receiver. Loading a picture, dropping a file, grabbing the TV screen or downloading from the box
 * sets either a source image path or raw .mvi bytes, and each load clears or replaces the other.
 * GetMviBytesAsync is the single point that turns that state into bytes: it returns stored .mvi
 * bytes first, otherwise it converts the source image with FFmpeg at the chosen resolution and
 * scaling. Install and save both call it. The pickers supply the type, distro, resolution and
 * scaling, and the FFmpeg status row is re-checked whenever the view appears or a preview fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EnigmaSuite.Models;
using EnigmaSuite.Services;
using EnigmaSuite.State;
using Microsoft.Win32;

namespace EnigmaSuite.Views
{
    /// <summary>
    /// Käynnistyskuvan muokkaus - MVI-konversiot ja asennus
    /// </summary>
    public partial class BootlogoView : UserControl
    {
        /// <summary>
        /// Path of the picture to convert; null when the current content is a ready .mvi whose
        /// preview opened.
        /// </summary>
        private string? _currentSourceImagePath;
        /// <summary>
        /// Ready .mvi bytes; when set and non-empty they win over the source path in
        /// GetMviBytesAsync.
        /// </summary>
        private byte[]? _currentMviBytes;

        /// <summary>
        /// These four getters fall back to a fixed default while a picker has no selection, for
        /// example during the first RefreshPickers call, before any items exist.
        /// </summary>
        private BootlogoType SelectedBootlogoType => BootlogoTypePicker.SelectedValue is BootlogoType t ? t : BootlogoType.Bootlogo;
        private EnigmaImageDistro SelectedDistro => DistroPicker.SelectedValue is EnigmaImageDistro d ? d : EnigmaImageDistro.VTi;
        private ScalingMode SelectedScalingMode => ScalingPicker.SelectedValue is ScalingMode s ? s : ScalingMode.Pad;
        private ResolutionOption SelectedResolution => ResolutionPicker.SelectedValue is ResolutionOption r ? r : ResolutionOption.FHD1080;

        public BootlogoView()
        {
            InitializeComponent();
            
            // Needs the named controls, so it must run after InitializeComponent.
            RefreshPickers();

            // Checked again on every show, so an FFmpeg installed outside the app is found when
            // the user returns to this view.
            Loaded += (_, _) => UpdateFFmpegStatus();
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    UpdateFFmpegStatus();
                }
            };

            // Dispatcher.Invoke runs the refresh on this control's UI thread whichever thread
            // raises the event.
            LocalizationService.Instance.LanguageChanged += () => Dispatcher.Invoke(RefreshPickers);
        }

        private void RefreshPickers()
        {
            // Replacing ItemsSource drops the current selection, so each value is captured here
            // and written back after its list is rebuilt with the new display names.
            var t = SelectedBootlogoType;
            var d = SelectedDistro;
            var s = SelectedScalingMode;
            var r = SelectedResolution;

            BootlogoTypePicker.ItemsSource = Enum.GetValues<BootlogoType>().Select(t => new { Value = t, Name = t.DisplayName() }).ToList();
            BootlogoTypePicker.DisplayMemberPath = "Name";
            BootlogoTypePicker.SelectedValuePath = "Value";
            // Setting SelectedValue can fire SelectionChanged while later pickers are still
            // unfilled; their getters then return defaults, which is why the description and path
            // are set again at the end.
            BootlogoTypePicker.SelectedValue = t;

            ResolutionPicker.ItemsSource = Enum.GetValues<ResolutionOption>().Select(r => new { Value = r, Name = r.DisplayName() }).ToList();
            ResolutionPicker.DisplayMemberPath = "Name";
            ResolutionPicker.SelectedValuePath = "Value";
            ResolutionPicker.SelectedValue = r;

            ScalingPicker.ItemsSource = Enum.GetValues<ScalingMode>().Select(s => new { Value = s, Name = s.DisplayName() }).ToList();
            ScalingPicker.DisplayMemberPath = "Name";
            ScalingPicker.SelectedValuePath = "Value";
            ScalingPicker.SelectedValue = s;

            DistroPicker.ItemsSource = Enum.GetValues<EnigmaImageDistro>().Select(d => new { Value = d, Name = d.DisplayName() }).ToList();
            DistroPicker.DisplayMemberPath = "Name";
            DistroPicker.SelectedValuePath = "Value";
            DistroPicker.SelectedValue = d;

            BootlogoDescText.Text = SelectedBootlogoType.Description();
            UpdateTargetPath();
            UpdateFFmpegStatus();
        }

        private void BootlogoType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BootlogoDescText.Text = SelectedBootlogoType.Description();
            UpdateTargetPath();
        }

        private void Distro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateTargetPath();
        }

        private void UpdateTargetPath()
        {
            var type = SelectedBootlogoType;
            var distro = SelectedDistro;
            var pathLabel = LocalizationService.Instance.GetString("Bootlogo_TargetPathLabel", "Tallennuspolku:");
            // Shows the distro's folder and the type's file name joined with a slash, the same
            // pair that download and upload pass to the box service.
            TargetPathText.Text = $"{pathLabel} {distro.BootlogoPath()}/{type.FileName()}";
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Valitse kuvatiedosto",
                Filter = "Kuvat ja MVI (*.jpg;*.png;*.mvi)|*.jpg;*.jpeg;*.png;*.mvi|Kaikki tiedostot (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                LoadImageFile(dialog.FileName);
            }
        }

        private async void LoadImageFile(string path)
        {
            // Lower-casing makes ".MVI" take the .mvi branch too.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".mvi")
            {
                ProcessingProgressBar.Visibility = Visibility.Visible;
                byte[] mviBytes;
                try { mviBytes = await File.ReadAllBytesAsync(path); }
                catch (Exception ex)
                {
                    ProcessingProgressBar.Visibility = Visibility.Collapsed;
                    EnigmaSuiteState.Instance.ShowToast($"{(LocalizationService.Instance.IsFinnish ? "Kuvan lataus epäonnistui" : "Loading the image failed")}: {ex.Message}", true);
                    return;
                }
                // Stored before the preview attempt, so install and save use these bytes even when
                // FFmpeg is missing and the preview keeps the earlier picture.
                _currentMviBytes = mviBytes;
                
                // Yritä muuntaa MVI esikatseluun
                var bitmap = await FFmpegService.Shared.ConvertMviToImageAsync(mviBytes);
                ProcessingProgressBar.Visibility = Visibility.Collapsed;

                if (bitmap != null)
                {
                    BootlogoPreviewImage.Source = bitmap;
                    NoImagePlaceholder.Visibility = Visibility.Collapsed;
                    _currentSourceImagePath = null; // Lähdekuvaa ei ole, koska se on valmis MVI
                    EnigmaSuiteState.Instance.ShowToast("MVI-kuva ladattu esikatseluun!", false);
                }
                else
                {
                    UpdateFFmpegStatus();
                    EnigmaSuiteState.Instance.ShowToast("MVI-tiedosto ladattu, mutta esikatselu vaatii FFmpeg-työkalun.", true);
                }
            }
            else
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole file during EndInit, so a bad or non-image file
                    // throws inside this try, and the file is not held open afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(path);
                    bitmap.EndInit();
                    
                    BootlogoPreviewImage.Source = bitmap;
                    NoImagePlaceholder.Visibility = Visibility.Collapsed;
                    _currentSourceImagePath = path;
                    // Clears old .mvi bytes, otherwise GetMviBytesAsync would keep returning them
                    // instead of converting this picture.
                    _currentMviBytes = null;
                    
                    EnigmaSuiteState.Instance.ShowToast("Kuva ladattu!", false);
                }
                catch (Exception ex)
                {
                    EnigmaSuiteState.Instance.ShowToast($"Kuvan lataus epäonnistui: {ex.Message}", true);
                }
            }
        }

        private async void FromTV_Click(object sender, RoutedEventArgs e)
        {
            var box = EnigmaSuiteState.Instance.ActiveBox;
            // The same online check guards every action that talks to the box.
            if (box == null || !box.IsOnline)
            {
                EnigmaSuiteState.Instance.ShowToast("Laite ei ole linjoilla", true);
                return;
            }

            ProcessingProgressBar.Visibility = Visibility.Visible;
            var snap = await EnigmaBoxService.Shared.GrabScreenshotAsync(box.Ip);
            ProcessingProgressBar.Visibility = Visibility.Collapsed;

            if (snap != null)
            {
                BootlogoPreviewImage.Source = snap;
                NoImagePlaceholder.Visibility = Visibility.Collapsed;
                
                // Tallennetaan ruutukaappaus väliaikaiseksi kuvaksi
                var tempPath = Path.Combine(Path.GetTempPath(), $"tv_snap_{Guid.NewGuid():N}.png");
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(snap));
                using (var stream = File.Create(tempPath))
                {
                    encoder.Save(stream);
                }
                
                _currentSourceImagePath = tempPath;
                _currentMviBytes = null;
                EnigmaSuiteState.Instance.ShowToast("TV-ruutukaappaus asetettu pohjaksi!", false);
            }
            else
            {
                EnigmaSuiteState.Instance.ShowToast("Ruutukaappaus epäonnistui", true);
            }
        }

        private async void FromBox_Click(object sender, RoutedEventArgs e)
        {
            var box = EnigmaSuiteState.Instance.ActiveBox;
            if (box == null || !box.IsOnline)
            {
                EnigmaSuiteState.Instance.ShowToast("Laite ei ole linjoilla", true);
                return;
            }

            var type = SelectedBootlogoType;
            var distro = SelectedDistro;

            ProcessingProgressBar.Visibility = Visibility.Visible;
            // Reads from the folder and file name of the currently selected distro and type, the
            // same location InstallToBox_Click writes to.
            var mvi = await EnigmaBoxService.Shared.DownloadBootlogoAsync(box.Ip, distro.BootlogoPath(), type.FileName());
            ProcessingProgressBar.Visibility = Visibility.Collapsed;

            // An empty download counts as a failure, just like null.
            if (mvi != null && mvi.Length > 0)
            {
                _currentMviBytes = mvi;
                
                // Yritä muuntaa MVI esikatseluun
                var bitmap = await FFmpegService.Shared.ConvertMviToImageAsync(mvi);
                if (bitmap != null)
                {
                    BootlogoPreviewImage.Source = bitmap;
                    NoImagePlaceholder.Visibility = Visibility.Collapsed;
                    _currentSourceImagePath = null;
                    // The size uses integer division: 1500 bytes shows as 1 kt, and anything under
                    // 1024 bytes shows as 0.
                    EnigmaSuiteState.Instance.ShowToast($"Ladattu '{type.FileName()}' boksista ({(mvi.Length / 1024)} kt) ja esikatselu avattu!", false);
                }
                else
                {
                    UpdateFFmpegStatus();
                    EnigmaSuiteState.Instance.ShowToast($"Ladattu '{type.FileName()}' boksista ({(mvi.Length / 1024)} kt), mutta esikatselu vaatii FFmpeg-työkalun.", true);
                }
            }
            else
            {
                EnigmaSuiteState.Instance.ShowToast("Kuvan lataus boksista epäonnistui", true);
            }
        }

        private async void InstallToBox_Click(object sender, RoutedEventArgs e)
        {
            var box = EnigmaSuiteState.Instance.ActiveBox;
            if (box == null || !box.IsOnline)
            {
                EnigmaSuiteState.Instance.ShowToast("Laite ei ole linjoilla", true);
                return;
            }

            // Varmistetaan että meillä on validi MVI
            var mviBytes = await GetMviBytesAsync();
            if (mviBytes == null)
            {
                EnigmaSuiteState.Instance.ShowToast("MVI-tiedoston luonti vaatii asennetun FFmpeg-työkalun tai valmiin .mvi-tiedoston.", true);
                return;
            }

            var type = SelectedBootlogoType;
            var distro = SelectedDistro;

            ProcessingProgressBar.Visibility = Visibility.Visible;
            var success = await EnigmaBoxService.Shared.UploadBootlogoAsync(box.Ip, mviBytes, distro.BootlogoPath(), type.FileName());
            ProcessingProgressBar.Visibility = Visibility.Collapsed;

            if (success)
            {
                EnigmaSuiteState.Instance.ShowToast($"Käynnistyskuva '{type.FileName()}' asennettu boksille!", false);
            }
            else
            {
                EnigmaSuiteState.Instance.ShowToast("Käynnistyskuvan siirto boksille epäonnistui", true);
            }
        }

        private async void SaveMviLocal_Click(object sender, RoutedEventArgs e)
        {
            // The conversion runs before the save dialog opens, so it happens even if the user
            // then cancels.
            var mviBytes = await GetMviBytesAsync();
            if (mviBytes == null)
            {
                EnigmaSuiteState.Instance.ShowToast("Muunnos vaatii FFmpeg-ohjelman.", true);
                return;
            }

            var type = SelectedBootlogoType;
            var dialog = new SaveFileDialog
            {
                Title = "Tallenna MVI-tiedosto",
                FileName = type.FileName(),
                Filter = "MVI Bootlogo (*.mvi)|*.mvi|Kaikki tiedostot (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                try { await File.WriteAllBytesAsync(dialog.FileName, mviBytes); }
                catch (Exception ex)
                {
                    EnigmaSuiteState.Instance.ShowToast($"{(LocalizationService.Instance.IsFinnish ? "Tallennus epäonnistui" : "Saving failed")}: {ex.Message}", true);
                    return;
                }
                EnigmaSuiteState.Instance.ShowToast("MVI-tiedosto tallennettu onnistuneesti!", false);
            }
        }

        /// <summary>
        /// Returns stored .mvi bytes as they are, converts the source image when there is one, and
        /// returns null when neither exists or the conversion yields nothing.
        /// </summary>
        private async Task<byte[]?> GetMviBytesAsync()
        {
            // Jos meillä on jo valmis MVI (esim. ladattu boksista), palautetaan se
            if (_currentMviBytes != null && _currentMviBytes.Length > 0)
            {
                return _currentMviBytes;
            }

            // Muussa tapauksessa muunnetaan valittu kuva MVI:ksi
            if (string.IsNullOrEmpty(_currentSourceImagePath) || !File.Exists(_currentSourceImagePath))
            {
                return null;
            }

            // Dimensions come from the resolution picker and are read at conversion time, so
            // changing the picker after loading a picture affects the next install or save.
            var (w, h) = SelectedResolution.Dimensions();
            var scaling = SelectedScalingMode;

            ProcessingProgressBar.Visibility = Visibility.Visible;
            var converted = await FFmpegService.Shared.ConvertImageToMviAsync(_currentSourceImagePath, w, h, scaling);
            ProcessingProgressBar.Visibility = Visibility.Collapsed;

            return converted;
        }

        private void Bootlogo_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor; any other dragged data is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            // Marked handled so the drop effect chosen here is the one shown.
            e.Handled = true;
        }

        private void Bootlogo_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first file is used and the rest are ignored; the extension is not
                // filtered here, so a non-image ends in the load-failure toast.
                if (files?.Length > 0)
                {
                    LoadImageFile(files[0]);
                }
            }
        }

        private void UpdateFFmpegStatus()
        {
            // Searches again on every call instead of trusting an earlier result, so IsAvailable
            // and FFmpegPath reflect the current system.
            FFmpegService.Shared.FindFFmpeg();
            if (FFmpegService.Shared.IsAvailable)
            {
                // Fill colour for the found state; the missing branch below uses a different
                // colour and also shows the install button.
                FFmpegDot.Fill = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                var avail = LocalizationService.Instance.GetString("Bootlogo_FfmpegAvailable", "FFmpeg käytettävissä");
                FFmpegStatusText.Text = $"{avail} ({Path.GetFileName(FFmpegService.Shared.FFmpegPath)})";
                InstallFFmpegBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                FFmpegDot.Fill = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                var missing = LocalizationService.Instance.GetString("Bootlogo_FfmpegMissing", "FFmpeg puuttuu. Esikatselu ja .mvi-muunnos vaatii FFmpeg-työkalun.");
                FFmpegStatusText.Text = missing;
                InstallFFmpegBtn.Visibility = Visibility.Visible;
            }
        }

        private async void InstallFFmpeg_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole install so a second click cannot start another run; the
            // status is refreshed before it is enabled again, so on success the button is already
            // hidden.
            InstallFFmpegBtn.IsEnabled = false;
            EnigmaSuiteState.Instance.ShowToast("Asennetaan FFmpeg winget-työkalulla...", false);
            var success = await FFmpegService.Shared.InstallFFmpegViaWingetAsync();
            UpdateFFmpegStatus();
            InstallFFmpegBtn.IsEnabled = true;
            if (success)
            {
                EnigmaSuiteState.Instance.ShowToast("FFmpeg asennettu onnistuneesti!", false);
            }
            else
            {
                EnigmaSuiteState.Instance.ShowToast("FFmpeg-asennus epäonnistui", true);
            }
        }
    }
}
