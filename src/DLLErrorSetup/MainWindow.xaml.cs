/*
 * Moves the installer window through Ready, Installing and Installed. The language box relocalises
 * the view model and stores the choice in SettingService. The install button downloads the package
 * on a worker thread and shows a percentage as it goes. The start button launches the saved file
 * and closes the window. Nearly every step also raises an analytics event through
 * SendNetPowerTools, and the state and isStarted fields decide what the closing handler reports.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using DLLErrorSetup.Models;
using DLLErrorSetup.ViewModel;

namespace DLLErrorSetup
{
    /// <summary>
    /// 安装主窗口：选择语言、下载安装包并启动
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel viewModel = new MainViewModel();
        /// <summary>
        /// Records only how far the user got; its sole reader is the cancel event raised in
        /// Window_Closing.
        /// </summary>
        private StateEnum state = StateEnum.Ready;
        /// <summary>
        /// Set only after a successful download, which is also the only time StartButton is made
        /// visible.
        /// </summary>
        private string savePath;
        /// <summary>
        /// Tells a close that follows a successful launch apart from a user abandoning the
        /// installer.
        /// </summary>
        private bool isStarted;

        public MainWindow()
        {
            InitializeComponent();
            viewModel.CreateUI();
            DataContext = viewModel;
        }

        private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageBox.SelectedItem is ArchiveLanguage language)
            {
                viewModel.SelectLanguageCode = language.Language;
                viewModel.ChangeLanguage();
                // SetupInfo.Current is read only after ChangeLanguage has run, so the stored
                // settings take whatever values that call leaves there.
                SettingService.Instance.LangCode = SetupInfo.Current.LangCode;
                SettingService.Instance.Language = SetupInfo.Current.UICulture_Name;
                viewModel.ChangeUI();
            }
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            SendNetPowerTools.TrackInstallerInstallClick();
            viewModel.IsStartDown = true;
            state = StateEnum.Installing;
            InstallButton.Visibility = Visibility.Collapsed;
            DownloadProgress.Visibility = Visibility.Visible;
            ProgressText.Visibility = Visibility.Visible;

            string path = null;
            string failReason = null;
            // DownloadPackage blocks and returns through out parameters, so it runs inside
            // Task.Run with the lambda writing to the captured locals. After the await, execution
            // is back on the window's thread for the visibility changes below.
            bool isSuccess = await Task.Run(() => DownloadHelp.DownloadPackage(ShowProgress, out path, out failReason));
            if (isSuccess)
            {
                savePath = path;
                state = StateEnum.Installed;
                SendNetPowerTools.TrackInstallerInstalledSuccess();
                StartButton.Visibility = Visibility.Visible;
            }
            else
            {
                SendNetPowerTools.TrackInstallerInstalledFailed(failReason);
                // On failure the window goes back to Ready with the install button showing again,
                // so the user can retry the download.
                viewModel.IsStartDown = false;
                state = StateEnum.Ready;
                DownloadProgress.Visibility = Visibility.Collapsed;
                ProgressText.Visibility = Visibility.Collapsed;
                InstallButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Worked example: received 2500 of a total of 10000 gives "25.0". A total of zero or less
        /// leaves the previous value in place, and the invariant culture keeps the dot as the
        /// decimal sign whatever language is selected.
        /// </summary>
        private void ShowProgress(long received, long total)
        {
            if (total > 0)
            {
                viewModel.ProgressValue = (received * 100.0 / total).ToString("0.0", CultureInfo.InvariantCulture);
            }
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            SendNetPowerTools.TrackInstallerStartClick();
            try
            {
                // Opens the downloaded package. If this throws, the window stays open and two
                // events are sent, the second carrying the path that failed.
                Process.Start(savePath);
                SendNetPowerTools.TrackInstallerStartSuccess();
                // Set before Close, because Close raises Window_Closing, which would otherwise
                // report a cancel.
                isStarted = true;
                Close();
            }
            catch (Exception ex)
            {
                SendNetPowerTools.TrackInstallerStartFailed(ex.Message);
                SendNetPowerTools.TrackApplicationStartFailedLocation(savePath, savePath);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Any close before a successful launch counts as a cancel, including one after a
            // failed start, and it reports the state reached.
            if (!isStarted)
            {
                SendNetPowerTools.TrackInstallerCancelClick(state);
            }
        }
    }
}
