/*
 * Lists the languages the installer's interface offers, 18 members in all. Each member carries a
 * Language attribute that pairs a Chinese display name with a culture code.
 */
namespace DLLErrorSetup.Help
{
    /// <summary>
    /// 安装器支持的界面语言
    /// </summary>
    public enum LanguageType
    {
        [Language("阿拉伯语", "ar-SA")]
        Arabic,
        [Language("孟加拉语", "bn-BD")]
        Bengali,
        [Language("德语", "de-DE")]
        German,
        [Language("英语", "en-US")]
        English,
        [Language("西班牙语", "es-ES")]
        Spanish,
        [Language("法语", "fr-FR")]
        French,
        [Language("印地语", "hi-IN")]
        Hindi,
        [Language("印度尼西亚语", "id-ID")]
        Indonesian,
        [Language("意大利语", "it-IT")]
        Italian,
        [Language("日语", "ja-JP")]
        Japanese,
        [Language("韩语", "ko-KR")]
        Korean,
        [Language("葡萄牙语", "pt-PT")]
        Portuguese,
        [Language("俄语", "ru-RU")]
        Russian,
        [Language("泰语", "th-TH")]
        Thai,
        [Language("土耳其语", "tr-TR")]
        Turkish,
        [Language("越南语", "vi-VN")]
        Vietnamese,
        [Language("简体中文", "zh-CN")]
        SimplifiedChinese,
        /// <summary>
        /// Traditional Chinese is the one member whose code names a script rather than a region;
        /// LanguageTests expects LangRdTrans to map "zh-TW" onto this "zh-Hant" code.
        /// </summary>
        [Language("繁体中文", "zh-Hant")]
        TraditionalChinese
    }
}
