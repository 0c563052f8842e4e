/*
 * Entry point that hands control to a single-instance helper, with one handler for its Startup
 * event and one for StartupNextInstance. The Startup handler initialises SetupInfo, starts the
 * advertisement lookup, records that the installer began, then shows MainWindow and runs the WPF
 * application; the other handler only brings windows to the top.
 */
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using Microsoft.VisualBasic.ApplicationServices;
using System;
using System.Windows;

namespace DLLErrorSetup
{
    /// <summary>
    /// Defines the <see cref="Program" />
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The Main
        /// </summary>
        /// <param name="args">The args<see cref="string[]"/></param>
        [STAThread()]
        private static void Main(string[] args)
        {
            WindowSingleInstanceHelp singleInstanceHelp = new WindowSingleInstanceHelp();
            singleInstanceHelp.Startup += (sender, e) =>
            {
            SetupInfo.Current.Init((appInfo) =>
                {
                });
            AdsHelper.GetAdvertisementByFileNameAsync();
            SendNetPowerTools.TrackInstallerBegin();

            App _winApp = new App();
                _winApp.MainWindow = new MainWindow();
                _winApp.MainWindow.Show();
                // Blocks in the WPF message loop until the application shuts down.
                _winApp.Run();
            };
            singleInstanceHelp.StartupNextInstance += (sender, e) =>
            {
            TopMostHelp.TopMostWindows();
            };

            singleInstanceHelp.Run(args);
        }

    }
}
