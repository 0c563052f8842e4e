namespace DLLErrorSetup.Models
{
    /// <summary>
    /// 发布平台大类
    /// </summary>
    public enum PublishPlatformTypes
    {
        Official,
        SEM
    }
}
