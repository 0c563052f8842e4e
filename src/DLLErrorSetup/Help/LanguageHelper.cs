/*
 * Resolves UI strings from XAML resource dictionaries in the assembly's Lang folder. LangRdTrans
 * picks the file name from SetupInfo.Current's language code and culture name.
 */
using DLLErrorSetup.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DLLErrorSetup.Help
{
	public class LanguageHelper
	{
		/// <summary>
		/// Non-Chinese cultures with a Lang file. LangRdTrans matches only the part before '-', so
		/// the first entry for each language wins.
		/// </summary>
		public static List<string> InnerLanguagesList = new List<string>()
		{
		  "vi-VN",
		  "tr-TR",
		  "th-TH",
		  "ru-RU",
		  "pt-PT",
		  "ko-KR",
		  "ja-JP",
		  "it-IT",
		  "id-ID",
		  "hi-IN",
		  "fr-FR",
		  "es-ES",
		  "en-US",
		  "de-DE",
		  "bn-BD",
		  "ar-SA"
		};
		/// <summary>
		/// Loads the dictionary again on every call. If the chosen file cannot be loaded, en-US is
		/// used instead. A key not found returns "".
		/// </summary>
		public static string GetValue(string key)
		{
			ResourceDictionary dictionary = new ResourceDictionary();
			try
			{
				string langCode = SetupInfo.Current.LangCode;
				string langName = SetupInfo.Current.UICulture_Name;
				string fileName = LangRdTrans(langCode, langName);
				dictionary.Source = new Uri($"pack://application:,,,/DLLErrorSetup;component/Lang/{fileName}.xaml", UriKind.RelativeOrAbsolute);
			}
			catch
			{
				dictionary.Source = new Uri($"pack://application:,,,/DLLErrorSetup;component/Lang/en-US.xaml", UriKind.RelativeOrAbsolute);
			}
			foreach (var rdKey in dictionary.Keys)
			{
				if (rdKey.ToString() == key)
				{
					return dictionary[key].ToString();
				}
			}
			return "";
		}
		/// <summary>
		/// For example, ("zh", "zh-TW") gives "zh-Hant", ("zh", "zh-CN") gives "zh-CN", ("fr",
		/// "fr-CA") gives "fr-FR", and an unlisted code gives "en-US". An empty code returns
		/// langName unchanged.
		/// </summary>
		public static string LangRdTrans(string langCode, string langName)
		{
			try
			{
				if (!string.IsNullOrEmpty(langCode))
				{
					if (langCode == "zh")
					{
						if (langName == "zh-HK" || langName == "zh-MO" || langName == "zh-TW")
						{
							return "zh-Hant";
						}
						return langName;
					}
					return InnerLanguagesList.FirstOrDefault(code => code.Split('-')[0] == langCode) ?? "en-US";
				}
				return langName;
			}
			catch (Exception ex)
			{
				return "en-US";
			}
		}
	}
}
