using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeltaNo.Views;

namespace TeltaNo.ViewModels;

/// <summary>
/// Walks the window through the installer's steps; the window shows whichever step is current.
/// </summary>
public partial class InstallerViewModel : ObservableObject
{
    /// <summary>
    /// Where the release server is looked for when TELTANO_DOWNLOAD_URL is unset: the stand-in in stubs/.
    /// </summary>
    private const string DefaultDownloadUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// The inner width of the progress bar's track in the fixed 800 px window.
    /// </summary>
    private const double ProgressTrackWidth = 684;

    private static readonly HttpClient Http = new();

    [ObservableProperty]
    private object _currentStep;

    public InstallerViewModel()
    {
        var config = new InstallerStepConfig();
        config.BrowseFolderCommand = new AsyncRelayCommand(() => BrowseFolderAsync(config));
        config.StartInstallCommand = new AsyncRelayCommand(() => InstallAsync(config));
        _currentStep = config;
    }

    private static IClassicDesktopStyleApplicationLifetime? Desktop =>
        Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// Opens the main window's folder picker; the folder picked becomes the install folder.
    /// </summary>
    private static async Task BrowseFolderAsync(InstallerStepConfig config)
    {
        if (Desktop?.MainWindow is not { } window)
            return;
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions());
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            config.InstallPath = path;
    }

    /// <summary>
    /// Downloads the release for the detected system, extracts it into the install folder and moves
    /// on to the finished step; on a failure the progress step's status tells why.
    /// </summary>
    private async Task InstallAsync(InstallerStepConfig config)
    {
        var progress = new InstallerStepProgress { DetectedRid = config.DetectedRid, InstallPath = config.InstallPath };
        CurrentStep = progress;
        var archive = Path.GetTempFileName();
        try
        {
            var url = Environment.GetEnvironmentVariable("TELTANO_DOWNLOAD_URL") ?? DefaultDownloadUrl;
            progress.StatusText = TranslateExtension.Strings.GetString("StatusDownloading")!;
            using (var response = await Http.GetAsync($"{url}/TeltaNo-{progress.DetectedRid}.zip", HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(archive);
                var buffer = new byte[81920];
                var clock = Stopwatch.StartNew();
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    var fraction = total > 0 ? (double)done / total : 0;
                    progress.ProgressPercentageText = $"{fraction:0%}";
                    progress.ProgressWidth = fraction * ProgressTrackWidth;
                    progress.SpeedText = $"{done / 1e6 / clock.Elapsed.TotalSeconds:0.0} MB/s";
                }
            }
            progress.StatusText = TranslateExtension.Strings.GetString("StatusExtracting")!;
            await Task.Run(() => ZipFile.ExtractToDirectory(archive, progress.InstallPath, overwriteFiles: true));
            var finished = new InstallerStepFinished { InstallPath = progress.InstallPath };
            finished.FinishCommand = new RelayCommand(() => Finish(finished));
            finished.ExitCommand = new RelayCommand(() => Desktop?.Shutdown());
            CurrentStep = finished;
        }
        catch (Exception e)
        {
            progress.StatusText = string.Format(TranslateExtension.Strings.GetString("StatusFailed")!, e.Message);
        }
        finally
        {
            File.Delete(archive);
        }
    }

    /// <summary>
    /// Creates the desktop shortcut and starts the installed app where the user ticked them, then
    /// closes the installer.
    /// </summary>
    private static void Finish(InstallerStepFinished finished)
    {
        var executable = Path.Combine(finished.InstallPath, OperatingSystem.IsWindows() ? "TeltaNo.exe" : "TeltaNo");
        if (finished.CreateDesktopShortcut)
            CreateDesktopShortcut(executable);
        if (finished.LaunchOnClose)
            Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = finished.InstallPath });
        Desktop?.Shutdown();
    }

    /// <summary>
    /// A shortcut in the plainest form each system opens: a .desktop entry on Linux, an internet
    /// shortcut on Windows and a symbolic link on macOS.
    /// </summary>
    private static void CreateDesktopShortcut(string executable)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
        if (OperatingSystem.IsWindows())
            File.WriteAllText(Path.Combine(desktop, "TeltaNo.url"), $"[InternetShortcut]\r\nURL={new Uri(executable)}\r\n");
        else if (OperatingSystem.IsMacOS())
            File.CreateSymbolicLink(Path.Combine(desktop, "TeltaNo"), executable);
        else
            File.WriteAllText(Path.Combine(desktop, "TeltaNo.desktop"),
                $"[Desktop Entry]\nType=Application\nName=TeltaNo\nExec=\"{executable}\"\nPath={Path.GetDirectoryName(executable)}\n");
    }

    /// <summary>
    /// The portable runtime identifier of this machine, such as linux-x64 or osx-arm64.
    /// </summary>
    public static string ResolveCurrentSystemRid()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";
        return $"{os}-{RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// The per-user folder TeltaNo installs into unless another is picked.
    /// </summary>
    public static string ResolveDefaultInstallPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaNo");
}
