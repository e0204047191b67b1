/*
 * Main window that ties the controls to a DownloadManager and a PipeServer. Settings are loaded
 * once into a field, and the manager reads folder, quality and options from them through provider
 * lambdas. Request messages from the pipe are posted to the UI thread before they are parsed and
 * queued. Checkbox and quality handlers write their changes back to the same settings object and
 * save at once. The download list is bound to the manager's Items, and every row button carries
 * its DownloadItem in Tag.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using VideoDownloader.App.Models;
using VideoDownloader.App.Services;

namespace VideoDownloader.App;

public partial class MainWindow : Window
{
    private readonly DownloadManager _manager;
    private readonly PipeServer _pipeServer = new();
    /// <summary>
    /// Load runs during field initialization, before the constructor body, so the settings are
    /// ready when the provider lambdas are built.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public MainWindow()
    {
        InitializeComponent();

        // MaxConcurrent is read only here, but each lambda reads _settings whenever it is invoked,
        // so later folder, quality or option changes reach the manager without rebuilding it.
        _manager = new DownloadManager(_settings.MaxConcurrent)
        {
            DownloadFolderProvider = () => _settings.DownloadFolder,
            QualityProvider = () => _settings.Quality,
            OptionsProvider = () => new DownloadOptions
            {
                UseBrowserCookies = _settings.UseBrowserCookies,
                DownloadSubtitles = _settings.DownloadSubtitles,
                AllowPlaylist = _settings.AllowPlaylist,
                SingleConnection = _settings.SingleConnection
            }
        };
        DownloadList.ItemsSource = _manager.Items;
        // The empty-list hint updates only on collection changes. Until the first add, it shows as
        // laid out in XAML.
        _manager.Items.CollectionChanged += Items_CollectionChanged;

        FolderText.Text = _settings.DownloadFolder;
        _pipeServer.MessageReceived += OnPipeMessage;
        _pipeServer.Start();

        // Restoring controls raises SelectionChanged and Checked events, which the _initialized
        // guard ignores.
        RestoreQualitySelection();
        BrowserCookiesBox.IsChecked = _settings.UseBrowserCookies;
        SubtitlesBox.IsChecked = _settings.DownloadSubtitles;
        PlaylistBox.IsChecked = _settings.AllowPlaylist;
        SingleConnectionBox.IsChecked = _settings.SingleConnection;

        CheckTools();
        Closing += MainWindow_Closing;
        // Runs after any close the Closing prompt allowed. The pipe is disposed, then every
        // download is cancelled.
        Closed += (_, _) =>
        {
            _pipeServer.Dispose();
            _manager.CancelAll();
        };
        // Must be the last step. Restoring BrowserCookiesBox to true would otherwise fire
        // Option_Changed while SubtitlesBox is still unchecked, and that save would overwrite a
        // stored true subtitle setting with false.
        _initialized = true;
    }

    private bool _initialized;

    /// <summary>
    /// If the saved tag matches no item, the XAML default "best" item stays selected, while
    /// _settings.Quality keeps the unmatched value.
    /// </summary>
    private void RestoreQualitySelection()
    {
        foreach (var obj in QualityBox.Items)
        {
            if (obj is ComboBoxItem item && (string?)item.Tag == _settings.Quality)
            {
                QualityBox.SelectedItem = item;
                break;
            }
        }
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The prompt appears only while downloads are active. Answering No cancels the close.
        var active = _manager.ActiveCount;
        if (active == 0) return;

        var answer = MessageBox.Show(
            $"{active} indirme sürüyor. Uygulamayı kapatırsanız bunlar duracak.\n\n" +
            "Yarım kalan dosyalar korunur; sonra 'Yeniden Dene' ile kaldığı yerden devam edebilirsiniz.\n\n" +
            "Yine de kapatılsın mı?",
            "VideoD", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer == MessageBoxResult.No) e.Cancel = true;
    }

    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        EmptyHint.Visibility = _manager.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A missing yt-dlp takes priority, so at most one warning shows, and it never hides again
    /// during this run.
    /// </summary>
    private void CheckTools()
    {
        if (Tools.YtDlpPath is null)
        {
            ToolWarningText.Text = "yt-dlp.exe bulunamadı — indirme çalışmaz. Proje kökünde " +
                                   "scripts\\setup-tools.ps1 betiğini çalıştırın.";
            ToolWarning.Visibility = Visibility.Visible;
        }
        else if (Tools.FfmpegDir is null)
        {
            ToolWarningText.Text = "ffmpeg bulunamadı — parçalı (HLS/DASH) videolar birleştirilemez. " +
                                   "scripts\\setup-tools.ps1 betiğini çalıştırın.";
            ToolWarning.Visibility = Visibility.Visible;
        }
    }

    // ---- pipe ----

    private void OnPipeMessage(string json)
    {
        // Posts the work to the UI thread because it touches the window and the manager's bound
        // collection.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Malformed JSON makes Deserialize throw, and the empty catch drops that message.
                // Unknown types are ignored.
                var req = JsonSerializer.Deserialize<DownloadRequest>(json, JsonOpts);
                if (req is null) return;
                if (req.Type == "activate")
                {
                    BringToFront();
                }
                else if (req.Type == "download" && !(string.IsNullOrWhiteSpace(req.Url) &&
                                                     string.IsNullOrWhiteSpace(req.PageUrl)))
                {
                    // Reached only when Url or PageUrl is not blank. For example, an empty Url
                    // with a non-blank PageUrl is still queued.
                    _manager.Enqueue(req);
                    BringToFront();
                }
            }
            catch { /* hatalı mesaj: yut */ }
        });
    }

    private void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Switching Topmost on and then off raises the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
    }

    // ---- kullanıcı etkileşimleri ----

    private void ManualDownload_Click(object sender, RoutedEventArgs e) => StartManualDownload();

    private void UrlBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) StartManualDownload();
    }

    private void StartManualDownload()
    {
        var url = UrlBox.Text.Trim();
        if (url.Length == 0) return;
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            MessageBox.Show("Geçerli bir http(s) adresi girin.", "VideoD",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // pageUrl = kendisi
        _manager.Enqueue(new DownloadRequest
        {
            Type = "download",
            Kind = "page",
            PageUrl = url,
            Url = url,
            PageTitle = url
        });
        // The box is cleared only after a successful enqueue, so rejected input stays for editing.
        UrlBox.Clear();
    }

    private void CancelItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is DownloadItem item) _manager.Cancel(item);
    }

    private void RetryItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is DownloadItem item) _manager.Retry(item);
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // The Tag binding gives each row button its own DownloadItem.
        if ((sender as Button)?.Tag is not DownloadItem item) return;
        try
        {
            // Opens the log only if the file exists. Launch errors are swallowed.
            if (File.Exists(item.LogPath))
                Process.Start(new ProcessStartInfo("notepad.exe", item.LogPath));
        }
        catch { }
    }

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        _settings.UseBrowserCookies = BrowserCookiesBox.IsChecked == true;
        _settings.DownloadSubtitles = SubtitlesBox.IsChecked == true;
        _settings.AllowPlaylist = PlaylistBox.IsChecked == true;
        _settings.SingleConnection = SingleConnectionBox.IsChecked == true;
        _settings.Save();
    }

    private void Quality_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized) return;
        // The property pattern matches only items whose Tag is a string, so it skips a null
        // selection.
        if (QualityBox.SelectedItem is ComboBoxItem { Tag: string tag })
        {
            _settings.Quality = tag;
            _settings.Save();
        }
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not DownloadItem item) return;
        try
        {
            // Explorer opens with the file selected. The path is quoted so spaces survive. If the
            // file is missing, the download folder opens instead.
            if (File.Exists(item.FilePath))
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.FilePath}\""));
            else
                OpenDownloadFolder();
        }
        catch { }
    }

    private void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "İndirme klasörünü seçin",
            InitialDirectory = _settings.DownloadFolder
        };
        // If the dialog is cancelled, the folder and the saved settings stay unchanged.
        if (dialog.ShowDialog(this) == true)
        {
            _settings.DownloadFolder = dialog.FolderName;
            _settings.Save();
            FolderText.Text = _settings.DownloadFolder;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenDownloadFolder();

    private void OpenDownloadFolder()
    {
        try
        {
            // Creates the folder first, since the default folder may not exist yet.
            Directory.CreateDirectory(_settings.DownloadFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", _settings.DownloadFolder));
        }
        catch { }
    }
}
