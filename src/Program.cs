using System;
using Avalonia;

namespace TeltaNo;

/// <summary>
/// Starts the installer on the classic desktop lifetime.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
