/*
 * Backs the installer's main window with change-notifying properties for its title, language
 * choice and progress. Construction loads the role configuration through
 * AccountConfig.DownLoadAppConfig and then builds the title from the version that call stores.
 * CreateUI fills the language list, and ChangeLanguage must run after it, because it looks up
 * codes in that list. ChangeLanguage writes the chosen culture and code back to SetupInfo.Current.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using DLLErrorSetup.Accounts;
using DLLErrorSetup.Help;
using DLLErrorSetup.Common;
using DLLErrorSetup.Until;
using DLLErrorSetup.Models;
using System.Windows.Interop;

namespace DLLErrorSetup.ViewModel
{
    public class MainViewModel:ViewModelBase
    {
        private ObservableCollection<ArchiveLanguage> archiveLanguages;

        public ObservableCollection<ArchiveLanguage> ArchiveLanguages
        {
            get => archiveLanguages;
            set => SetProperty(ref archiveLanguages, value);
        }

        /// <summary>
        /// Starts as the thread's UI culture; CreateUI later replaces it with SetupInfo.Current's
        /// value.
        /// </summary>
        private string culture_Name = CultureInfo.CurrentUICulture.Name;
        public string UICulture_Name
        {
            get => culture_Name;
            set => SetProperty(ref culture_Name, value);
        }

        private string langCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public string LangCode
        {
            get => langCode;
            set => SetProperty(ref langCode, value);
        }


        private string selectLanguageCode;
        public string SelectLanguageCode
        {
            get => selectLanguageCode;
            set => SetProperty(ref selectLanguageCode, value);
        }

        /// <summary>
        /// A plain auto-property, so changes to it raise no PropertyChanged event.
        /// </summary>
        public bool IsStartDown { get; set; } = false;

        private string iconTitle = LanguageHelper.GetValue("Title");
        public string IconTitle
        {
            get => iconTitle;
            set => SetProperty(ref iconTitle, value);
        }

        private string titleName;
        public string TitleName
        {
            get => titleName;
            set => SetProperty(ref titleName, value);
        }

        private string titleAppName;
        public string TitleAppName
        {
            get => titleAppName;
            set => SetProperty(ref titleAppName, value);
        }

        private string progressValue = "0";
        public string ProgressValue
        {
            get => progressValue;
            set => SetProperty(ref progressValue, value);
        }

        public MainViewModel()
        {
            // Runs synchronously and may fetch the role file over the network. It must come before
            // ChangeUI, which reads the ConfigCurrentVersion this call sets. A false result is
            // ignored, and the title then shows whatever version SetupInfo already held.
            AccountConfig.DownLoadAppConfig(isGetDownLoad: false);
            ChangeUI();
        }

        public void ChangeUI()
        {

            string titleName = LanguageHelper.GetValue("Title_Instal");
            string titleApp = LanguageHelper.GetValue("Title");
            // The Official platform shows SetupInfo's AppName instead of the localized "Title"
            // text.
            if (SetupInfo.Current.Platform == PublishPlatform.Official)
            {
                titleApp = SetupInfo.Current.AppName;
            }

            TitleAppName = titleApp;
            // Example: with version "1.2", this produces the "Title_Instal" text, a space, the app
            // name, then " V1.2".
            TitleName = titleName + " " + titleApp + " V" + SetupInfo.Current.ConfigCurrentVersion;
        }

        /// <summary>
        /// Must run before ChangeLanguage. The two "zh" entries differ only in Language, which is
        /// why lookups go by Language rather than Code.
        /// </summary>
        public void CreateUI()
        {
            ArchiveLanguages = new ObservableCollection<ArchiveLanguage>
            {
                new ArchiveLanguage
                {
                    Code = "ar",
                    Language = "ar-SA"
                },
                new ArchiveLanguage
                {
                    Code = "bn",
                    Language = "bn-BD"
                },
                new ArchiveLanguage
                {
                    Code = "de",
                    Language = "de-DE"
                },
                new ArchiveLanguage
                {
                    Code = "en",
                    Language = "en-US"
                },
                new ArchiveLanguage
                {
                    Code = "es",
                    Language = "es-ES"
                },
                new ArchiveLanguage
                {
                    Code = "fr",
                    Language = "fr-FR"
                },
                new ArchiveLanguage
                {
                    Code = "hi",
                    Language = "hi-IN"
                },
                new ArchiveLanguage
                {
                    Code = "id",
                    Language = "id-ID"
                },
                new ArchiveLanguage
                {
                    Code = "it",
                    Language = "it-IT"
                },
                new ArchiveLanguage
                {
                    Code = "ja",
                    Language = "ja-JP"
                },
                new ArchiveLanguage
                {
                    Code = "ko",
                    Language = "ko-KR"
                },
                new ArchiveLanguage
                {
                    Code = "pt",
                    Language = "pt-PT"
                },
                new ArchiveLanguage
                {
                    Code = "ru",
                    Language = "ru-RU"
                },
                new ArchiveLanguage
                {
                    Code = "th",
                    Language = "th-TH"
                },
                new ArchiveLanguage
                {
                    Code = "tr",
                    Language = "tr-TR"
                },
                new ArchiveLanguage
                {
                    Code = "vi",
                    Language = "vi-VN"
                },
                new ArchiveLanguage
                {
                    Code = "zh",
                    Language = "zh-CN"
                },
                new ArchiveLanguage
                {
                    Code = "zh",
                    Language = "zh-Hant"
                },
                 new ArchiveLanguage
                {
                    Code = "0",
                    Language = "取消"
                }
            };
            // Overwrites the culture defaults taken at construction with the values stored on
            // SetupInfo.Current.
            UICulture_Name = SetupInfo.Current.UICulture_Name;
            LangCode = SetupInfo.Current.LangCode;
        }
        /// <summary>
        /// SelectLanguageCode holds a Language value such as "zh-Hant", not a Code.
        /// </summary>
        public void ChangeLanguage()
        {
            try
            {
                // Choosing the "取消" entry leaves every setting unchanged. A null selection passes
                // this check and sets both the culture name and the code to null.
                if (SelectLanguageCode != "取消")
                {
                    UICulture_Name = SelectLanguageCode;
                    SetupInfo.Current.UICulture_Name = SelectLanguageCode;
                    // If ArchiveLanguages is still null, this throws after the culture has already
                    // been written. The exception is swallowed, so SetupInfo.Current.LangCode
                    // keeps its old value.
                    string codeKey = ArchiveLanguages.Where(lang => lang.Language == SelectLanguageCode).Select(lang => lang.Code).FirstOrDefault();
                    SetupInfo.Current.LangCode = codeKey;
                }


            }
            catch (Exception ex)
            {

            }
        }



    }
}
