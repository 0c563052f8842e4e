/*
 * Reports installer progress events for analytics. Each public Track method picks a fixed state
 * label and an optional reason. RecordInstallerStep, or RecordInstallOverData for the file size,
 * wraps these in a dictionary, passes it through AnalysisData.GetAnalysisData under the
 * "install_progress" event name, and posts the result with PostClient.SendEventToWM. Free-text
 * reasons are shortened by AnalysisData.ClipStringToShort before sending. Only three methods catch
 * exceptions (start-failure location, downloaded size and download seconds); the others pass any
 * failure from building or sending on to their caller.
 */
using DLLErrorSetup;
using System;
using System.Collections.Generic;

namespace DLLErrorSetup.Help
{
    public class SendNetPowerTools
    {
        #region 业务统计

        /// <summary>
        /// 主项目启动失败位置
        /// </summary>
        /// <param name="savePath">主项目保存路径</param>
        /// <param name="runPath">主项目运行路径</param>
        public static void TrackApplicationStartFailedLocation(string savePath, string runPath)
        {
            try
            {
                Dictionary<string, object> dicData = new Dictionary<string, object>();
                dicData.Add("state", "运行主项目失败");
                // Only a non-empty save path is added to the event; runPath is not included in the
                // data sent.
                if (!string.IsNullOrEmpty(savePath))
                {
                    dicData.Add("exeSavePath", AnalysisData.ClipStringToShort(savePath));
                }

                var dictionary = AnalysisData.GetAnalysisData("install_progress", dicData);
                DLLErrorSetup.Models.PostClient.SendEventToWM(dictionary);
            }
            catch (Exception ex)
            {
                // If building or sending the first event throws, a second event with a different
                // state and the clipped exception message is attempted. Anything that fails in
                // this second attempt is discarded.
                try
                {
                    Dictionary<string, object> dicData = new Dictionary<string, object>();
                    dicData.Add("state", "运行主项目崩溃");
                    if (!string.IsNullOrEmpty(ex.Message))
                    {
                        dicData.Add("failReason", AnalysisData.ClipStringToShort(ex.Message));
                    }

                    var dictionary = AnalysisData.GetAnalysisData("install_progress", dicData);
                    DLLErrorSetup.Models.PostClient.SendEventToWM(dictionary);
                }
                catch (Exception exs)
                {

                }
            }

        }
        #region 新版安装统计
        public static void TrackInstallerBegin()
        {
            RecordInstallerStep("安装器启动");
        }

        public static void TrackInstallerInstallClick()
        {
            RecordInstallerStep("点击安装按钮");
        }

        public static Dictionary<string, object> SemDic = new Dictionary<string, object>();

        public static string DownExeName = "";
        public static string AssociRule = "";
        public static string IsDistributeSuc = "";
        public static bool IsSend = false;

        public static void TrackClearFailed(string reason)
        {
            RecordInstallerStep("清除文件失败", reason);
        }

        public static void TrackInstallerDownloadSuccess()
        {
            RecordInstallerStep("下载成功");
        }

        /// <summary>
        /// The size goes under a "custom" key instead of "state", embedded in text; for example,
        /// 1048576 is sent as "下载完成，文件大小 1048576".
        /// </summary>
        public static void TrackDownOverDataNum(long fileSize)
        {
            try
            {
                RecordInstallOverData("下载完成，文件大小 " + fileSize.ToString());
            }
            catch(Exception ex)
            {

            }
        }

        public static void TrackInstallerCheck(string eventName, string msg)
        {
            RecordInstallerStep(eventName, msg);
        }

        public static void TrackInstallerDownloadFailed(string reason)
        {
            RecordInstallerStep("下载失败", reason);
        }

        /// <summary>
        /// Sends the seconds as a number under "times" with the fixed state "downTimes", without
        /// clipping.
        /// </summary>
        public static void TrackDownloadSeconds(int seconds)
        {
            try
            {
                Dictionary<string, object> dicData = new Dictionary<string, object>();
                dicData.Add("state", "downTimes");
                dicData.Add("times", seconds);

                var dictionary = AnalysisData.GetAnalysisData("install_progress", dicData);
                DLLErrorSetup.Models.PostClient.SendEventToWM(dictionary);
            }
            catch (Exception ex)
            {

            }
        }

        public static void TrackInstallerInstalledFailed(string reason)
        {
            RecordInstallerStep("安装失败", reason);
        }

        public static void TrackInstallerInstalledSuccess()
        {
            RecordInstallerStep("install_succ");
        }
        public static void TrackWin10LowReport()
        {
            RecordInstallerStep("安装win10一下");
        }
        public static void TrackInstallerStartClick()
        {
            RecordInstallerStep("点击启动按钮");
        }


        /// <summary>
        /// The enum member name from ToString is sent as the reason.
        /// </summary>
        public static void TrackInstallerCancelClick(DLLErrorSetup.Models.StateEnum state)
        {
            RecordInstallerStep("点击取消按钮", state.ToString());
        }

        public static void TrackInstallerStartSuccess()
        {
            RecordInstallerStep("成功启动软件");
        }

        public static void TrackInstallerStartFailed(string reason)
        {
            RecordInstallerStep("启动软件失败", reason);
        }

        public static void TrackInstallerAbnormal(string exp)
        {
            RecordInstallerStep("安装器全局异常", exp);
        }

        public void RecordException(string message, Exception exception)
        {
        }

        /// <summary>
        /// kid获取成功
        /// </summary>
        public static void TrackKidDownComplete(bool isKid, string kids="")
        {
            // When isKid is false, a fixed label is sent as the reason and kids is ignored.
            RecordInstallerStep("kid获取", isKid ? kids : "未获取到kid");
        }

        /// <summary>
        /// kid获取失败统计
        /// </summary>
        /// <param name="reasons"></param>
        public static void TrackKidDownFail(string reasons)
        {
            RecordInstallerStep("kid获取失败", reasons);
        }

        /// <summary>
        /// 统计步骤
        /// </summary>
        /// <param name="state"></param>
        /// <param name="failReason"></param>
        private static void RecordInstallerStep(string state, string failReason = "")
        {
            Dictionary<string, object> dicData = new Dictionary<string, object>();
            dicData.Add("state", state);
            if (!string.IsNullOrEmpty(failReason))
            {
                dicData.Add("failReason", AnalysisData.ClipStringToShort(failReason));
            }

            var dictionary = AnalysisData.GetAnalysisData("install_progress", dicData);
            DLLErrorSetup.Models.PostClient.SendEventToWM(dictionary);
        }

        private static void RecordInstallOverData(string state)
        {
            Dictionary<string, object> dicData = new Dictionary<string, object>();
            dicData.Add("custom", state);

            var dictionary = AnalysisData.GetAnalysisData("install_progress", dicData);
            DLLErrorSetup.Models.PostClient.SendEventToWM(dictionary);
        }

        #endregion

        #endregion
    }
}
