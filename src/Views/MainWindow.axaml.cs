/*
 * Main Avalonia window: loads its markup, then binds a new installer view model.
 */
using Avalonia.Controls;
using TeltaNo.ViewModels;

namespace TeltaNo.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new InstallerViewModel();
    }
}
