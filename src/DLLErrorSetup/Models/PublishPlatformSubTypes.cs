/*
 * Enum naming the publish platform subtypes, numbered from zero.
 */
namespace DLLErrorSetup.Models
{
    /// <summary>
    /// 发布平台子类
    /// </summary>
    public enum PublishPlatformSubTypes
    {
        /// <summary>
        /// Value 0, so an unset field reads as Official.
        /// </summary>
        Official,
        QH360
    }
}
