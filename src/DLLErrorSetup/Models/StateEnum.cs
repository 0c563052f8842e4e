namespace DLLErrorSetup.Models
{
    /// <summary>
    /// 安装窗口所处的状态
    /// </summary>
    public enum StateEnum
    {
        /// <summary>
        /// 等待点击安装
        /// </summary>
        Ready,

        /// <summary>
        /// 正在下载安装包
        /// </summary>
        Installing,

        /// <summary>
        /// 安装包已保存，等待启动
        /// </summary>
        Installed
    }
}
