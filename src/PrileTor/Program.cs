/*
 * Creates the WPF application, loads its XAML, and returns its exit code.
 */
using System;

namespace WELVORO.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        App app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
