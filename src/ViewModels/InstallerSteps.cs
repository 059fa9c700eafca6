using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TeltaNo.ViewModels;

/// <summary>
/// The progress and finished steps do not derive from this type.
/// </summary>
public abstract class InstallerStep : ObservableObject { }

/// <summary>
/// Configures the configuration settings before performing an installation.
/// </summary>
public partial class InstallerStepConfig : InstallerStep
{
    /// <summary>
    /// Resolved once, when the step is constructed.
    /// </summary>
    public string DetectedRid { get; } = InstallerViewModel.ResolveCurrentSystemRid();

    /// <summary>
    /// Raises change notification, so a folder picked with Browse shows in the view at once.
    /// </summary>
    [ObservableProperty]
    private string _installPath = InstallerViewModel.ResolveDefaultInstallPath();

    /// <summary>
    /// Null until assigned after construction; the step does not create its own commands.
    /// </summary>
    public IRelayCommand? BrowseFolderCommand { get; set; }

    public IAsyncRelayCommand? StartInstallCommand { get; set; }
}

/// <summary>
/// Displays download and installation progress to the user.
/// </summary>
public partial class InstallerStepProgress : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public property from each marked field that raises change
    /// notification.
    /// </summary>
    [ObservableProperty]
    private string _detectedRid = "";

    [ObservableProperty]
    private string _installPath = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _progressPercentageText = "0%";

    [ObservableProperty]
    private string _speedText = "";

    [ObservableProperty]
    private double _progressWidth;
}

/// <summary>
/// Completion step where the user is shown the option to create shortcuts and launch the app.
/// </summary>
public partial class InstallerStepFinished : ObservableObject
{
    [ObservableProperty]
    private string _installPath = "";

    [ObservableProperty]
    private bool _createDesktopShortcut = true;

    [ObservableProperty]
    private bool _launchOnClose = true;

    public IRelayCommand? FinishCommand { get; set; }
    public IRelayCommand? ExitCommand { get; set; }
}
