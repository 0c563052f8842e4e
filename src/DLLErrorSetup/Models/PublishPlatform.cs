namespace DLLErrorSetup.Models
{
    /// <summary>
    /// 发布平台
    /// </summary>
    public enum PublishPlatform
    {
        /// <summary>
        /// 官网
        /// </summary>
        [PublishPlatformType(PublishPlatformTypes.Official, PublishPlatformSubTypes.Official)]
        Official,

        /// <summary>
        /// 360 搜索推广
        /// </summary>
        [PublishPlatformType(PublishPlatformTypes.SEM, PublishPlatformSubTypes.QH360)]
        QH360SEM
    }
}
