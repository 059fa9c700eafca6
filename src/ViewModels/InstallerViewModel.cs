using System;
using System.IO;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;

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
        _currentStep = new InstallerStepConfig();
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
