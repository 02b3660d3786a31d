/*
 * Runs Velopack's startup handling first, then builds and runs the WPF App on the STA thread.
 */
using System;
using System.Windows;
using Velopack;

namespace PelriVik.Windows.App;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
