/*
 * Holds the installer's process-wide settings in one lazily created instance reached through
 * Current. The private constructor sets product defaults and then calls SetData, which derives the
 * static app name and the gray-role file name and path from AppName and the Role_* values. Init
 * lets startup code overwrite any settings through a callback afterwards, but it does not rerun
 * SetData, so the derived values keep the constructor defaults unless the callback sets them too.
 * Several setters raise PropertyChanged for bindings. DownloadCdnRole and BunnyHostResult also
 * write their value to a text file in the per-user role folder on every assignment.
 */
using DLLErrorSetup.Models;
using DLLErrorSetup.Until;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace DLLErrorSetup.Common
{
	/// <summary>
	/// Implements INotifyPropertyChanged so bound UI refreshes when AppName, AppIconPath,
	/// InstallerDir or ConfigCurrentVersion change; the other properties raise no notification.
	/// </summary>
	public class SetupInfo : INotifyPropertyChanged
    {
        #region 基础变量
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so a setter that calls this with no
        /// argument reports its own property.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion


        /// <summary>
        /// Passing true makes the Lazy thread-safe, so concurrent first reads of Current still
        /// build a single instance.
        /// </summary>
        private static readonly System.Lazy<SetupInfo> _instance = new System.Lazy<SetupInfo>(() => new SetupInfo(), true);
        public static SetupInfo Current => _instance.Value;

        /// <summary>
        /// Property initializers run before this body, so values set here, such as PackageName and
        /// MainProjectName, replace their initializer values. SetData must stay last because it
        /// reads AppName and the Role_* values assigned above.
        /// </summary>
        private SetupInfo()
        {
            Platform = PublishPlatform.Official;
            InstallerDir = "DLLFixer";
            AppName = "Calrefen DLL Fixer";
            PackageName = "win.wonderful.dll";
            AppIconPath = "/DLLErrorSetup;component/Images/logo.ico";
            GrayUrl = "https://cdn.example/web/SemConfig/DllErrorRepair/DLLFixer-Official-new.json";
            Role_OutermostFolder = "WonderfulDLLFixerConfig";
            Role_InnerFileName = "DLLFixer-Official";
            MainProjectName = "DllErrorRepairTool.exe";
            AccountFolder = "WonderfulDLLFixerInstaller";
            SetData();
        }

        /// <summary>
        /// Worked example with the defaults: Role_InnerFileName "DLLFixer-Official" gives
        /// GrayRoleFileName "DLLFixer-Official.txt". The location path is built from
        /// "DLLFixer-Official.json" instead, so the two names differ by extension.
        /// </summary>
        private void SetData()
        {
            // The static copy is taken once here; later assignments to AppName do not update
            // StaticAppName.
            StaticAppName = AppName;
            GrayRoleFileName = Role_InnerFileName + ".txt";
            GrayRoleLocationPath = Utils.CreateUserRoleFilePath(Role_InnerFileName + ".json", Role_OutermostFolder);
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        public bool Init(System.Action<SetupInfo> initAction)
        {
            // A null callback counts as success. If the callback throws, the method returns false,
            // but any assignments it made before the exception stay in effect.
            try
            {
                initAction?.Invoke(this);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 安装包名称
        /// </summary>
        public string PackageName { get; set; } = "win.wonderful.dll";

        /// <summary>
        /// 用于区分相关的应用
        /// </summary>
        public string SetupIdentity { get; set; } = "Hai";

        private string appIconPath;
        private string accountFileName;
        private string accountFolder;

        public string MainProjectName { get; set; } = "DllErrorRepairTool.exe";

        public string AppRegPath { get; set; } = "HKEY_CURRENT_USER\\Software\\Wonderful\\WonderfulDLLRepair";

        private string _appName;
        /// <summary>
        /// 应用程序名 配置 请查看构造函数
        /// </summary>
        public string AppName
        {
            get { return _appName; }
            set
            {
                _appName = value;
                OnPropertyChanged();
            }
        }

        public PublishPlatform Platform { get; set; }

        /// <summary>
        /// 应用程序图标
        /// </summary>
        public string AppIconPath
        {
            get { return appIconPath; }
            set
            {
                appIconPath = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// 当前语言
        /// </summary>
        private string culture_Name = System.Globalization.CultureInfo.CurrentUICulture.Name;
        /// <summary>
        /// Both culture fields are captured once, when the instance is built, from the current UI
        /// culture (for example "zh-CN" and "zh"). Later culture changes are seen only if
        /// UICulture_Name or LangCode is assigned.
        /// </summary>
        private string langCode = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public static string StaticAppName { get; set; }

        /// <summary>
        /// 推广商配置文件存储文件名
        /// </summary>
        public string AccountFileName { get => accountFileName; set => accountFileName = value; }

        /// <summary>
        /// account文件夹
        /// </summary>
        public string AccountFolder { get => accountFolder; set => accountFolder = value; }

        /// <summary>
        /// 新账户路径
        /// </summary>
        public string AccountLocationPath { get; set; }

        private string installerDir;

        public const string AliyunPackageHost = "https://cdn.example";


        /// <summary>
        /// 安装目录(同AppName）
        /// </summary>
        public string InstallerDir
        {
            get { return installerDir; }
            set
            {
                installerDir = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Defaults to the AliyunPackageHost constant; callers may replace it per run.
        /// </summary>
        public string DownloadCdnHost { get; set; } = AliyunPackageHost;

        /// <summary>
        /// 灰度地址
        /// </summary>
        private string grayUrl;

        public string ConfigRole = "a";

        /// <summary>
        /// 灰度地址
        /// </summary>
        public string GrayUrl
        {
            get;set;
        }

        /// <summary>
        /// 灰度地址（外层文件夹文件名）
        /// </summary>
        public string Role_OutermostFolder { get; set; }

        /// <summary>
        /// 灰度文件内层文件名
        /// </summary>
        public string Role_InnerFileName { get; set; }

        /// <summary>
        /// 灰度文件名
        /// </summary>
        public string GrayRoleFileName { get; set; }

        /// <summary>
        /// 灰度文件目录地址
        /// </summary>
        public string GrayRoleLocationPath { get; set; }

        /// <summary>
        /// 主机官网
        /// </summary>
        public string Package_Start_Link = "https://cdn.example/web/package/";


        public string config_sign = "";

        public string config_secret = "";

        public string config_token = "";

        public string config_domain = "";

        /// <summary>
        /// Stays null until some caller assigns a dictionary.
        /// </summary>
        public Dictionary<string, object> config_dic;


        /// <summary>
        /// Plain accessor over culture_Name with no change notification, so bindings do not see new
        /// values.
        /// </summary>
        public string UICulture_Name
        {
            get
            {
                return culture_Name;
            }
            set
            {
                culture_Name = value;
            }
        }


        public string LangCode
        {
            get
            {
                return langCode;
            }
            set
            {
                langCode = value;
            }
        }

        private string configCurrentVersion;
        private string osVersion = "";
        /// <summary>
        /// 配置文件当前版本
        /// </summary>
        public string ConfigCurrentVersion
        {
            get { return configCurrentVersion; }
            set
            {
                configCurrentVersion = value;
                OnPropertyChanged();
            }
        }

        public string BD_Url = "";
        public string DownLoadURL { get; set; }

        public string DownLoadFallbackURL { get; set; }

        private string downloadCdnRole = "";

        /// <summary>
        /// 实际使用的下载域名角色：bunny_first 或 aliyun_control。
        /// 赋值时同步落盘到 host_ab.txt。
        /// </summary>
        public string DownloadCdnRole
        {
            get { return downloadCdnRole; }
            set
            {
                // A null value is stored as an empty string, so the getter never returns null and
                // the file is written with empty content.
                downloadCdnRole = value ?? "";
                // The file is rewritten on every assignment, even when the value has not changed.
                // I/O errors are swallowed inside SaveHostExperimentValue, so this setter does not
                // throw because of disk problems.
                SaveHostExperimentValue("host_ab.txt", downloadCdnRole);
            }
        }

        /// <summary>
        /// 是否 bunny_first 角色。
        /// </summary>
        public bool IsBunnyDownloadRole { get; set; }

        /// <summary>
        /// Bunny.net 失败后是否已经回落到阿里云。
        /// </summary>
        public bool HasFallbackToAliyun { get; set; }

        /// <summary>
        /// Bunny 角色第一次请求完成后只上报一次，避免重复统计。
        /// </summary>
        public bool BunnyFirstDownloadReported { get; set; }

        private string bunnyHostResult = "";

        /// <summary>
        /// 本次请求最终命中的域名（host_fail.txt 的值）。
        /// 赋值时同步落盘到 host_fail.txt。
        /// </summary>
        public string BunnyHostResult
        {
            get { return bunnyHostResult; }
            set
            {
                // Applies the same null-to-empty rule and write-on-assign behaviour as
                // DownloadCdnRole, but targets host_fail.txt.
                bunnyHostResult = value ?? "";
                SaveHostExperimentValue("host_fail.txt", bunnyHostResult);
            }
        }

        /// <summary>
        /// 配置最终落盘地址
        /// </summary>
        public string url { get; set; }

        /// <summary>
        /// Writes one value to a file in the per-user role folder. When Role_OutermostFolder is
        /// null or empty, the constructor's default folder name is used. Encoding.UTF8 makes
        /// File.WriteAllText write a byte-order mark first. Every exception, including any from
        /// building the path, is discarded.
        /// </summary>
        private void SaveHostExperimentValue(string fileName, string value)
        {
            try
            {
                string folder = string.IsNullOrEmpty(Role_OutermostFolder)
                    ? "WonderfulDLLFixerConfig"
                    : Role_OutermostFolder;
                string path = Utils.CreateUserRoleFilePath(fileName, folder);
                File.WriteAllText(path, value ?? "", Encoding.UTF8);
            }
            catch
            {
            }
        }
        public Dictionary<string, object> SemDic = new Dictionary<string, object>();

        public string DownExeName = "";
        public string AssociRule = "";
        public string IsDistributeSuc = "";
        public bool IsSend = false;
        public void LoadChangeLanguage()
        {
            /*
             目前支持以下18种语言：
                 ar
                 bn
                 de
                 en
                 es
                 fr
                 hi
                 id
                 it
                 ja
                 ko
                 pt
                 ru
                 th
                 tr
                 vi
                 zh
                 zh-Hant

             */
        }

        /// <summary>
        /// Builds a new list on each call, with 18 entries mapping a two-letter code to a culture
        /// name. "zh" appears twice (zh-CN, then zh-Hant), so a lookup that takes the first match
        /// on Code yields zh-CN.
        /// </summary>
        public List<ViewModel.ArchiveLanguage> GetLanguageChangeLocationData()
        {
            List<ViewModel.ArchiveLanguage> languages = new List<ViewModel.ArchiveLanguage>{
                 new ViewModel.ArchiveLanguage{ Code ="ar",Language="ar-SA"},
                 new ViewModel.ArchiveLanguage{ Code ="bn",Language="bn-BD"},
                 new ViewModel.ArchiveLanguage{ Code ="de",Language="de-DE"},
                 new ViewModel.ArchiveLanguage{ Code ="en",Language="en-US"},
                 new ViewModel.ArchiveLanguage{ Code ="es",Language="es-ES"},
                 new ViewModel.ArchiveLanguage{ Code ="fr",Language="fr-FR"},
                 new ViewModel.ArchiveLanguage{ Code ="hi",Language="hi-IN"},
                 new ViewModel.ArchiveLanguage{ Code ="id",Language="id-ID"},
                 new ViewModel.ArchiveLanguage{ Code ="it",Language="it-IT"},
                 new ViewModel.ArchiveLanguage{ Code ="ja",Language="ja-JP"},
                 new ViewModel.ArchiveLanguage{ Code ="ko",Language="ko-KR"},
                 new ViewModel.ArchiveLanguage{ Code ="pt",Language="pt-PT"},
                 new ViewModel.ArchiveLanguage{ Code ="ru",Language="ru-RU"},
                 new ViewModel.ArchiveLanguage{ Code ="th",Language="th-TH"},
                 new ViewModel.ArchiveLanguage{ Code ="tr",Language="tr-TR"},
                 new ViewModel.ArchiveLanguage{ Code ="vi",Language="vi-VN"},
                 new ViewModel.ArchiveLanguage{ Code ="zh",Language="zh-CN"},
                 new ViewModel.ArchiveLanguage{ Code ="zh",Language="zh-Hant"},
             };
            return languages;
        }

    }
}
