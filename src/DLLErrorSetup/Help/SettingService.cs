/*
 * Lets the UI list the interface languages and switch between them at runtime. LanguageList is
 * built once by reflecting over the LanguageType fields that carry LanguageAttribute. Setting
 * Language resolves the requested culture through LanguageHelper.LangRdTrans, falling back to
 * en-US. It then updates CurrentItem, moves the matching Lang/{culture}.xaml dictionary to the end
 * of the application's merged dictionaries, and raises LanguageChangedHandler and PropertyChanged.
 * CurrentItem and Language call into each other: a LanguageModel given to CurrentItem sets
 * Language, while Language hands back a string, which only updates the selection and so does not
 * recurse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using DLLErrorSetup.ViewModel;
using DLLErrorSetup.Common;

namespace DLLErrorSetup.Help
{
    /// <summary>
    /// 设置界面功能服务
    /// </summary>
    public class SettingService : BaseService
    {
        private static SettingService _instance = null;
        /// <summary>
        /// 获取设置界面功能服务实例
        /// </summary>
        public static SettingService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SettingService();
                }
                return _instance;
            }
        }

        /// <summary>
        /// 语言切换成功后的代理事件
        /// </summary>
        /// <param name="region">语言英文名：en-US</param>
        public delegate void LanguageChangedEvent(string region);
        /// <summary>
        /// 语言切换成功后的代理事件
        /// </summary>
        public event LanguageChangedEvent LanguageChangedHandler;

        private string langCode;

        List<LanguageModel> _languageList = null;
        /// <summary>
        /// 获取语言列表
        /// </summary>
        public IEnumerable<LanguageModel> LanguageList
        {
            // Built once and cached. An enum field marked, for example, with a display name and
            // "en-US" becomes a model holding its integer value, field name, display name and
            // region code; fields without the attribute are skipped. The list is sorted by
            // FieldName through LanguageModel.CompareTo.
            get
            {
                if (_languageList == null)
                {
                    _languageList = new List<LanguageModel>();

                    Type type = typeof(LanguageType);
                    var values = Enum.GetValues(type);
                    foreach (var val in values)
                    {
                        object[] memInfo = type.GetField(val.ToString()).GetCustomAttributes(typeof(LanguageAttribute), false);
                        if (memInfo != null && memInfo.Length > 0)
                        {
                            LanguageAttribute attr = (LanguageAttribute)memInfo[0];
                            _languageList.Add(new LanguageModel()
                            {
                                Val = (int)val,
                                FieldName = val.ToString(),
                                DisplayName = attr.DisplayName,
                                RegionCode = attr.RegionCode
                            });
                        }
                    }
                    _languageList.Sort();
                }

                return _languageList;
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

        private string _language;
        /// <summary>
        /// 应用程序界面语言（en-US、zh-CN 等）
        /// </summary>
        public string Language
        {
            get
            {
                return _language;
            }
            set
            {
                _language = value;
                // The value must not be null, because Split is called on it before any check.
                var langArray = value.Split('-');
                var lang = langArray[0];

                // A null result from the helper means the request could not be mapped, and en-US
                // is used instead.
                string rdLang = LanguageHelper.LangRdTrans(LangCode, value);
                if (rdLang == null)
                {
                    _language = "en-US";
                    // Assigning a string to CurrentItem only looks up the matching model, so it
                    // does not call back into this setter.
                    CurrentItem = _language;
                }
                else
                {
                    _language = rdLang;
                    CurrentItem = _language;
                }

                var current = Application.Current;
                List<ResourceDictionary> cultureDictionaries = new List<ResourceDictionary>();
                // The merged dictionaries are copied to a separate list for searching, so the
                // later Remove and Add work on the real collection independently.
                foreach (var dict in current.Resources.MergedDictionaries)
                {
                    cultureDictionaries.Add(dict);
                }
                var requestedCulture = $@"pack://application:,,,/DLLErrorSetup;component/Lang/{_language}.xaml";

                // Only dictionaries already merged into the application can be selected; nothing
                // is loaded here. Matching is by exact Source.OriginalString, so every merged
                // dictionary needs a Source.
                ResourceDictionary resourceDictionary = cultureDictionaries.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
                if (resourceDictionary == null)
                {
                    requestedCulture = @"pack://application:,,,/DLLErrorSetup;component/Lang/en-US.xaml";
                    resourceDictionary = cultureDictionaries.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));

                }
                // Removing and re-adding moves the dictionary to the end. WPF resolves keys from
                // the last merged dictionary first, so its strings now override the others.
                current.Resources.MergedDictionaries.Remove(resourceDictionary);
                current.Resources.MergedDictionaries.Add(resourceDictionary);

                // Listeners receive the requested value, not the resolved one. For example,
                // requesting "xx-YY" switches the resources to en-US but still reports "xx-YY".
                LanguageChangedHandler?.Invoke(value);
                OnPropertyChanged();
            }
        }

        LanguageModel _currentItem = null;
        /// <summary>
        /// 当前语言设置
        /// </summary>
        public object CurrentItem
        {
            get
            {
                if (_currentItem == null)
                {
                    // The model is looked up lazily from the current Language. It stays null when
                    // no listed region code matches.
                    _currentItem = LanguageList.FirstOrDefault(item => item.RegionCode.Equals(Language));
                }
                return _currentItem;
            }
            // A string only selects the matching model. A LanguageModel first sets Language, which
            // selects by region code, and then replaces the selection with the passed instance.
            // Any other value changes nothing but still raises PropertyChanged.
            set
            {
                string strRegionCode = value as string;
                if (strRegionCode != null)
                {
                    _currentItem = LanguageList.FirstOrDefault(item => item.RegionCode.Equals(strRegionCode));
                }
                else
                {
                    LanguageModel _cLanguageItem = value as LanguageModel;
                    if (_cLanguageItem != null)
                    {
                        Language = _cLanguageItem.RegionCode;
                        _currentItem = _cLanguageItem;
                    }
                }
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// 语言类
    /// </summary>
    public class LanguageModel : IComparable<LanguageModel>
    {
        /// <summary>
        /// 获取该语言的英文值
        /// </summary>
        public int Val { get; set; } = -1;

        /// <summary>
        /// 获取该语言的字段名
        /// </summary>
        public string FieldName { get; set; } = string.Empty;

        /// <summary>
        /// 获取该语言的中文名
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// 获取该语言的地区代码
        /// </summary>
        public string RegionCode { get; set; } = string.Empty;

        /// <summary>
        /// 语言排序
        /// </summary>
        /// <param name="compareModel"></param>
        /// <returns></returns>
        public int CompareTo(LanguageModel compareModel)
        {
            // string.CompareTo is culture-sensitive, so the sort order of field names can depend
            // on the current culture.
            return FieldName.CompareTo(compareModel.FieldName);
        }
    }

    /// <summary>
    /// When arguments are omitted, the display name and region code default to simplified Chinese
    /// and "zh-CN". The caller's member name is accepted but not stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    class LanguageAttribute : Attribute
    {
        public string DisplayName { get; private set; }
        public string RegionCode { get; private set; }
        public LanguageAttribute(string displayName = "简体中文", string regionCode = "zh-CN", [CallerMemberName] string fieldName = null)
        {
            DisplayName = displayName;
            RegionCode = regionCode;
        }
    }
}
