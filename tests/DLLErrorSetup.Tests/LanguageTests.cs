/*
 * Checks language handling. LangRdTrans should map a culture to one of the supported dictionaries.
 * Every culture from GetLanguageChangeLocationData should have a matching
 * SettingService.LanguageList entry, a Lang/{culture}.xaml merged in App.xaml, and exactly three
 * keyed strings in that file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class LanguageTests
    {
        [Theory]
        [InlineData("zh", "zh-TW", "zh-Hant")]
        [InlineData("zh", "zh-CN", "zh-CN")]
        [InlineData("de", "de-AT", "de-DE")]
        [InlineData("xx", "xx-YY", "en-US")]
        public void LangRdTransPicksTheDictionary(string langCode, string langName, string expected)
        {
            Assert.Equal(expected, LanguageHelper.LangRdTrans(langCode, langName));
        }

        [Fact]
        public void EachCultureHasItsMergedLangFileAndLanguageListEntry()
        {
            string[] cultures = SetupInfo.Current.GetLanguageChangeLocationData().Select(lang => lang.Language).ToArray();
            // 18, the same count as LanguageType's members.
            Assert.Equal(18, cultures.Length);
            Assert.Equal(cultures.OrderBy(c => c), SettingService.Instance.LanguageList.Select(lang => lang.RegionCode).OrderBy(c => c));

            string src = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until it finds one that contains src/Lang.
            while (!Directory.Exists(Path.Combine(src, "src", "Lang")))
            {
                src = Path.GetDirectoryName(src.TrimEnd('/', '\\'));
            }
            src = Path.Combine(src, "src");
            string app = File.ReadAllText(Path.Combine(src, "DLLErrorSetup", "App.xaml"));
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            foreach (string culture in cultures)
            {
                Assert.Contains($"Source=\"pack://application:,,,/DLLErrorSetup;component/Lang/{culture}.xaml\"", app);
                var keys = XDocument.Load(Path.Combine(src, "Lang", culture + ".xaml")).Root.Elements()
                    .Where(e => !string.IsNullOrWhiteSpace(e.Value)).Select(e => (string)e.Attribute(x + "Key"));
                Assert.Equal(new[] { "Title", "Title_Instal", "Title_trip10" }, keys.OrderBy(k => k, StringComparer.Ordinal));
            }
        }
    }
}
