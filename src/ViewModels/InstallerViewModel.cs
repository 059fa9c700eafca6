using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TeltaNo.ViewModels;

/// <summary>
/// Walks the window through the installer's steps; the window shows whichever step is current.
/// </summary>
public partial class InstallerViewModel : ObservableObject
{
    [ObservableProperty]
    private object _currentStep;

    public InstallerViewModel()
    {
        var config = new InstallerStepConfig();
        config.BrowseFolderCommand = new AsyncRelayCommand(() => BrowseFolderAsync(config));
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
