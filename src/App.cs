/*
 * Entry point that starts the WPF application on an STA thread, opening MainWindow.xaml first.
 */
using System;
using System.Windows;

namespace FirestormChatMini
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        public void InitializeComponent()
        {
            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }
    }
}
