/*
 * Headless Avalonia tests drive the installer's real window and view model end to end. Each test
 * opens the main window that App built for a desktop lifetime and then works on the view model's
 * current step. Download tests first call ServeRelease, which starts a loopback HTTP listener
 * serving an in-memory zip (or only 404s) and points the process-wide TELTANO_DOWNLOAD_URL at it.
 * InstallAsync then runs the start command into a fresh temp folder. The Finish test's assertions
 * expect the non-Windows, non-macOS shortcut path, a .desktop file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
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
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TeltaNo.Tests.InstallerTests))]

namespace TeltaNo.Tests;

public class InstallerTests
{
    /// <summary>
    /// The assembly attribute names this class, so the headless runner calls this method to build
    /// the app; it builds DesktopApp rather than App so that a desktop lifetime exists.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DesktopApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The program's App on a desktop lifetime, which the headless session does not give it.
    /// </summary>
    private class DesktopApp : App
    {
        public override void RegisterServices()
        {
            // The lifetime is assigned before base registration so that App's
            // OnFrameworkInitializationCompleted finds a desktop lifetime and creates MainWindow;
            // without it MainWindow stays null and OpenWindow fails.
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
        // Showing the window builds the visual tree that the tests search for TextBlocks and
        // TextBoxes.
        window.Show();
        return window;
    }

    /// <summary>
    /// A release holding one stand-in TeltaNo executable that appends to launched.log beside it.
    /// </summary>
    private static byte[] ReleaseArchive()
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            var entry = zip.CreateEntry("TeltaNo");
            // Unix permissions sit in the upper 16 bits: octal 755 is 493, shifted left by 16.
            // Extraction keeps them, so Finish can execute the script.
            entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
            using var writer = new StreamWriter(entry.Open());
            // Each run appends a line to launched.log beside the script, so a launch shows up as
            // that file appearing.
            writer.Write("#!/bin/sh\ndate >> \"$(dirname \"$0\")/launched.log\"\n");
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Serves the archive as this system's release on loopback (404 without one) and points
    /// TELTANO_DOWNLOAD_URL at it.
    /// </summary>
    private static HttpListener ServeRelease(byte[]? archive)
    {
        // Port 0 lets the system pick a free port; the probe is stopped so that HttpListener can
        // bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        Environment.SetEnvironmentVariable("TELTANO_DOWNLOAD_URL", url);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // A request succeeds only if the installer's URL uses this process's
                // RuntimeIdentifier, such as linux-x64.
                var found = archive != null
                    && context.Request.Url!.AbsolutePath == $"/TeltaNo-{RuntimeInformation.RuntimeIdentifier}.zip";
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    // Content-Length lets the installer compute its fraction; without it total is
                    // 0 and progress stays at 0%.
                    context.Response.ContentLength64 = archive!.Length;
                    await context.Response.OutputStream.WriteAsync(archive);
                }
                context.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>
    /// Starts the install into a new temporary folder and returns the progress step it shows.
    /// </summary>
    private static async Task<InstallerStepProgress> InstallAsync(InstallerViewModel vm)
    {
        var config = (InstallerStepConfig)vm.CurrentStep;
        config.InstallPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "TeltaNo");
        // The command is not awaited here, because the view model sets CurrentStep to the progress
        // step before its first await. Reading it on the next line catches that step even if the
        // install later moves on.
        var install = config.StartInstallCommand!.ExecuteAsync(null);
        var progress = (InstallerStepProgress)vm.CurrentStep;
        await install;
        return progress;
    }

    [AvaloniaFact]
    public void WindowOpensOnConfigurationStepInEnglish()
    {
        var window = OpenWindow();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

        Assert.Equal("TeltaNo Installer", window.Title);
        Assert.Contains("INSTALL FOLDER", texts);
        Assert.Contains("Browse", texts);
        // The configuration step is expected to show the detected RID equal to the runtime's own
        // identifier.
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

        // This relies on the picker returning no folder, the case where BrowseFolderAsync leaves
        // InstallPath untouched.
        await ((IAsyncRelayCommand)config.BrowseFolderCommand!).ExecuteAsync(null);
        Assert.Equal("/opt/picked", box.Text);
    }

    [AvaloniaFact]
    public async Task StartInstallDownloadsAndExtractsTheReleaseThenFinishes()
    {
        var vm = (InstallerViewModel)OpenWindow().DataContext!;
        using var server = ServeRelease(ReleaseArchive());

        var progress = await InstallAsync(vm);

        Assert.Equal("100%", progress.ProgressPercentageText);
        // A full download gives fraction 1.0, and 1.0 × 684 (ProgressTrackWidth) is 684.
        Assert.Equal(684, progress.ProgressWidth);
        Assert.True(File.Exists(Path.Combine(progress.InstallPath, "TeltaNo")));
        Assert.Equal(progress.InstallPath, ((InstallerStepFinished)vm.CurrentStep).InstallPath);
    }

    [AvaloniaFact]
    public async Task FailedDownloadStaysOnProgressStepAndSaysWhy()
    {
        var vm = (InstallerViewModel)OpenWindow().DataContext!;
        using var server = ServeRelease(null);

        var progress = await InstallAsync(vm);

        // On failure the view model never replaces the progress step. The status must combine the
        // English StatusFailed text with EnsureSuccessStatusCode's message naming the 404.
        Assert.Same(progress, vm.CurrentStep);
        Assert.Contains("failed", progress.StatusText);
        Assert.Contains("404", progress.StatusText);
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task FinishMakesShortcutAndLaunchesAppOnlyWhenTickedThenCloses(bool ticked)
    {
        var vm = (InstallerViewModel)OpenWindow().DataContext!;
        using var server = ServeRelease(ReleaseArchive());
        var progress = await InstallAsync(vm);
        var desktop = Directory.CreateTempSubdirectory().FullName;
        // This points the desktop folder at a temp directory so the shortcut is written there.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        var finished = (InstallerStepFinished)vm.CurrentStep;
        finished.CreateDesktopShortcut = finished.LaunchOnClose = ticked;
        // Shutdown raises the lifetime's Exit event, which sets this flag.
        var closed = false;
        ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Exit += (_, _) => closed = true;

        finished.FinishCommand!.Execute(null);

        var shortcut = Path.Combine(desktop, "TeltaNo.desktop");
        var trace = Path.Combine(progress.InstallPath, "launched.log");
        // Process.Start does not wait for the script, so this polls up to 50 × 100 ms, 5 seconds,
        // for the log. When unticked it skips the wait, and the file must be absent.
        for (var i = 0; ticked && i < 50 && !File.Exists(trace); i++)
            Thread.Sleep(100);
        Assert.Equal(ticked, File.Exists(trace));
        Assert.Equal(ticked, File.Exists(shortcut));
        if (ticked)
            Assert.Contains($"Exec=\"{Path.Combine(progress.InstallPath, "TeltaNo")}\"", File.ReadAllText(shortcut));
        Assert.True(closed);
    }
}
