using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Cynero.Api;
using Cynero.Data;
using Cynero.Models;
using Cynero.ViewModels;
using Cynero.Views;
using Cynero.WinCurrentActivity;
using Splat;

namespace Cynero
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = CreateMainWindow();
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Registers the services that HomeView reads in its constructor, then builds the main
        /// window around a HomeView.
        /// </summary>
        public static Window CreateMainWindow()
        {
            var dbCntxt = new DbCntxt();
            dbCntxt.Database.EnsureCreated();
            StoreSignInStandInUser(dbCntxt);
            var apiClient = new ApiClient();
            var trackerBackgroundService = new TrackerBackgroundService(apiClient);

            Locator.CurrentMutable.RegisterConstant(dbCntxt);
            Locator.CurrentMutable.RegisterConstant(apiClient);
            Locator.CurrentMutable.RegisterConstant(trackerBackgroundService);

            // HomeView's Checked handler returns early during setup, so a stored "on" starts the
            // tracker here.
            if (dbCntxt.Users.OrderByDescending(u => u.Id).First().IsServiceRunning == 1)
            {
                trackerBackgroundService.StartAsync();
            }

            return new Window
            {
                Title = "Cynero",
                Width = 380,
                Height = 560,
                Content = new HomeView { DataContext = new HomeViewModel() }
            };
        }

        /// <summary>
        /// Stand-in for the sign-in, which is not part of this program: when no user is stored, it
        /// stores one named after the system's user name, with tracking off.
        /// </summary>
        private static void StoreSignInStandInUser(DbCntxt dbCntxt)
        {
            if (!dbCntxt.Users.Any())
            {
                dbCntxt.Users.Add(new User { Name = Environment.UserName, IsServiceRunning = 0 });
                dbCntxt.SaveChanges();
            }
        }
    }
}
