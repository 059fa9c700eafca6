using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using TeltaNo;
using TeltaNo.ViewModels;
using TeltaNo.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TeltaNo.Tests.InstallerTests))]

namespace TeltaNo.Tests;

public class InstallerTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DesktopApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The program's App on a desktop lifetime, which the headless session does not give it.
    /// </summary>
    private class DesktopApp : App
    {
        public override void RegisterServices()
        {
            ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime();
            base.RegisterServices();
        }
    }

    /// <summary>
    /// Shows the main window that App made for the desktop lifetime, as the program does.
    /// </summary>
    private static Window OpenWindow()
    {
        var window = ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void WindowOpensOnConfigurationStepInEnglish()
    {
        var window = OpenWindow();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

        Assert.Equal("TeltaNo Installer", window.Title);
        Assert.Contains("INSTALL FOLDER", texts);
        Assert.Contains("Browse", texts);
        Assert.Contains(RuntimeInformation.RuntimeIdentifier, texts);
        Assert.Equal(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaNo"),
            window.GetVisualDescendants().OfType<TextBox>().Single().Text);
    }

    [AvaloniaFact]
    public async Task PathBoxShowsTheStepsPathAndKeepsItWhenNoFolderIsPicked()
    {
        var window = OpenWindow();
        var config = (InstallerStepConfig)((InstallerViewModel)window.DataContext!).CurrentStep;
        var box = window.GetVisualDescendants().OfType<TextBox>().Single();

        config.InstallPath = "/opt/picked";
        Assert.Equal("/opt/picked", box.Text);

        await ((IAsyncRelayCommand)config.BrowseFolderCommand!).ExecuteAsync(null);
        Assert.Equal("/opt/picked", box.Text);
    }
}
