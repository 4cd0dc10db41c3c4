using System;
using System.Windows;

namespace MelsaVo;

public class App : Application
{
    /// <summary>
    /// Run() opens MainWindow.xaml through this StartupUri.
    /// </summary>
    public void InitializeComponent()
    {
        // Setăm StartupUri direct pentru a gestiona intrarea în aplicație
        this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
    }

    /// <summary>
    /// WPF requires the UI thread to run as a single-threaded apartment.
    /// </summary>
    [STAThread]

    public static void Main()
    {
        App app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
