using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TeltaNo;
using TeltaNo.ViewModels;
using TeltaNo.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TeltaNo.Tests.InstallerTests))]

namespace TeltaNo.Tests;

public class InstallerTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static MainWindow OpenWindow()
    {
        var window = new MainWindow();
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
}
