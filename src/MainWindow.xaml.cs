/*
 * Hosts the launcher window around UpdateService. On load it fades in and awaits one update run;
 * if the run succeeds and the client executable exists, it starts the client and shuts down
 * shortly after. Service events can arrive on worker threads, so they are marshalled to the UI
 * thread to update the texts and the progress bar. On failure the Play button appears: it launches
 * directly if the executable exists and otherwise reruns the update. The close button cancels the
 * single token that every run shares.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SolviFen;

public partial class MainWindow : Window
{
    private readonly UpdateService _updater = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set once a launch is attempted, so Loaded and Play can't start two clients; it is cleared
    /// again if starting fails.
    /// </summary>
    private bool _launched;

    public MainWindow()
    {
        InitializeComponent();

        TitleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };

        _updater.OnProgress += OnProgress;
        _updater.OnLog      += OnLog;

        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var animIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450))
        {
            EasingFunction = new CubicEase(),
        };
        RootGrid.BeginAnimation(OpacityProperty, animIn);

        bool ok = await _updater.RunAsync(_cts.Token);
        // A true result alone isn't enough, because the executable must also exist.
        if (ok && File.Exists(LauncherConfig.ClientExePath))
        {
            LaunchClientAndClose();
        }
        else
        {
            PhaseText.Text     = "Nie udalo sie przygotowac klienta";
            StatusLine.Text    = "Sprawdz polaczenie z internetem i sprobuj ponownie.";
            BtnPlay.Visibility = Visibility.Visible;
        }
    }

    private void OnProgress(UpdateService.Progress p)
    {
        // Invoke blocks the reporting thread until the UI has been updated.
        Dispatcher.Invoke(() =>
        {
            PhaseText.Text   = p.Phase ?? "";
            PercentText.Text = $"{p.Percent}%";
            // During downloads this reads like "3/8" followed by the file path. During the package
            // download FilesTotal is 0, so only a size such as "12 MB" shows.
            if (p.FilesTotal > 0)
                DetailText.Text = p.CurrentFile != null
                    ? $"{p.FilesDone}/{p.FilesTotal}  {p.CurrentFile}"
                    : $"{p.FilesDone}/{p.FilesTotal}";
            else
                DetailText.Text = p.CurrentFile ?? "";

            AnimateProgress(p.Percent);
        });
    }

    private void AnimateProgress(int percent)
    {
        double maxWidth = (ProgressFill.Parent as FrameworkElement)?.ActualWidth ?? 0;
        // Before layout the track has no width, so nothing is animated.
        if (maxWidth <= 0) return;
        // A 400-pixel track at 37% animates to 148 pixels; percentages outside 0..100 are clamped.
        var anim = new DoubleAnimation(maxWidth * Math.Clamp(percent, 0, 100) / 100.0,
                                       TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = new CubicEase(),
        };
        ProgressFill.BeginAnimation(WidthProperty, anim);
    }

    private void OnLog(string msg) => Dispatcher.Invoke(() => StatusLine.Text = msg);

    private void LaunchClientAndClose()
    {
        if (_launched) return;
        _launched = true;
        try
        {
            PhaseText.Text = "Uruchamianie klienta...";
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName         = LauncherConfig.ClientExePath,
                WorkingDirectory = LauncherConfig.ClientFolderPath,
                UseShellExecute  = true,
            };
            System.Diagnostics.Process.Start(psi);

            // Shutdown is deferred by 700 ms, and the timer stops itself so it fires only once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            timer.Tick += (_, _) => { timer.Stop(); Application.Current.Shutdown(); };
            timer.Start();
        }
        catch (Exception ex)
        {
            PhaseText.Text     = "Nie udalo sie uruchomic klienta";
            StatusLine.Text    = ex.Message;
            BtnPlay.Visibility = Visibility.Visible;
            _launched          = false;
        }
    }

    private void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        if (File.Exists(LauncherConfig.ClientExePath))
        {
            LaunchClientAndClose();
            return;
        }
        _ = RetryAsync();
    }

    private async Task RetryAsync()
    {
        // Hidden during the run so a second retry can't start alongside it.
        BtnPlay.Visibility = Visibility.Collapsed;
        bool ok = await _updater.RunAsync(_cts.Token);
        if (ok && File.Exists(LauncherConfig.ClientExePath))
            LaunchClientAndClose();
        else
            BtnPlay.Visibility = Visibility.Visible;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _cts.Cancel();
        Application.Current.Shutdown();
    }
}
