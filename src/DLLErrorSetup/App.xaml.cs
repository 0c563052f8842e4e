/*
 * Creates the WPF application and, while constructing it, loads the chosen language from SetupInfo
 * and copies its code and culture name into SettingService.
 */
using System.Windows;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;

namespace DLLErrorSetup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            // Runs first so the two copies below read the loaded language values.
            SetupInfo.Current.LoadChangeLanguage();
            SettingService.Instance.LangCode = SetupInfo.Current.LangCode;
            SettingService.Instance.Language = SetupInfo.Current.UICulture_Name;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }
    }
}
