namespace DLLErrorSetup.Models
{
    /// <summary>
    /// 百度（及 360）回传的转化类型
    /// </summary>
    public enum BDConvertType
    {
        /// <summary>
        /// 安装
        /// </summary>
        Install,

        /// <summary>
        /// 有效用户
        /// </summary>
        ValidUser
    }
}
