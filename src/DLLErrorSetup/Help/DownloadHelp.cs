/*
 * Looks up a download record from a fixed API and downloads the main project into the installer
 * directory, reporting progress, diagnostics and tracking events. DownloadPackage picks the
 * primary or fallback URL from SetupInfo.Current and loops until DownloadFile returns a size. When
 * the primary role fails for the first time, it switches once to the fallback URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DLLErrorSetup.Common;
using DLLErrorSetup.Until;

namespace DLLErrorSetup.Help
{
    public class DownloadHelp
    {
        /// <summary>
        /// Sends "channel=" plus exeName through ApiHelper, with up to three attempts.
        /// </summary>
        private static async Task<string> GetDownloadJson( string exeName)
        {
            string baseUrl = "https://sem.example/";
            string endpoint = "pull/record/getDownloadUrl";
            
            var parameters = new
            {
                channel = exeName,
            };
            ApiHelper apiHelper = new ApiHelper(baseUrl);
            string apiResponse = await apiHelper.RetryHttpGetAsync(endpoint, parameters, 3);

            return apiResponse;
        }
        /// <summary>
        /// Blocks the caller until the request and deserialization finish. Task.Run keeps the
        /// awaits off the caller's synchronization context, and failures arrive wrapped in
        /// AggregateException.
        /// </summary>
        public static DownloadDataModel  GetDownloadData(string packageName)
        {            
           return Task.Run(async () =>
            {
                string json = await GetDownloadJson(packageName);
                var jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                return jsonSerializer.Deserialize<DownloadDataModel>(json);
            }
            ).Result;
        }

        /// <summary>
        /// 下载主项目到安装目录：Bunny 角色失败时回落到阿里云再试一次
        /// </summary>
        /// <param name="onProgress">已下载字节数、总字节数</param>
        public static bool DownloadPackage(Action<long, long> onProgress, out string savePath, out string failReason)
        {
            failReason = "";
            savePath = Utils.CreateUserRoleFilePath(SetupInfo.Current.MainProjectName, SetupInfo.Current.InstallerDir);
            // A locked existing file ends the call before any network traffic, with a tracked
            // failure.
            if (File.Exists(savePath) && Utils.IsOccupied(savePath))
            {
                failReason = "文件被占用：" + savePath;
                SendNetPowerTools.TrackClearFailed(failReason);
                return false;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            CalrefenDownloadDiagnostics diagnostics = new CalrefenDownloadDiagnostics();
            // If an earlier call already fell back, later calls start straight from the fallback
            // URL.
            string url = SetupInfo.Current.HasFallbackToAliyun ? SetupInfo.Current.DownLoadFallbackURL : SetupInfo.Current.DownLoadURL;
            long fileSize = -1;
            // -1 is the "not downloaded" sentinel. The loop runs at most twice, because the switch
            // below sets the fallback flag and a second failure returns.
            while (fileSize < 0)
            {
                diagnostics.Begin(url);
                try
                {
                    fileSize = DownloadFile(url, savePath, (received, total) =>
                    {
                        diagnostics.RecordProgress(received, total);
                        onProgress?.Invoke(received, total);
                    });
                }
                catch (Exception ex)
                {
                    failReason = ex.Message;
                    diagnostics.RecordFailure(failReason, ex, "");
                    (ex as WebException)?.Response?.Close();
                    // The partial file is removed before retrying or giving up.
                    File.Delete(savePath);
                    if (!SetupInfo.Current.IsBunnyDownloadRole || SetupInfo.Current.HasFallbackToAliyun)
                    {
                        SendNetPowerTools.TrackInstallerDownloadFailed(failReason);
                        return false;
                    }
                    // Sends the primary-host failure event before switching, while the diagnostics
                    // still describe that attempt.
                    diagnostics.SendCalrefenFailBeforeFallback(failReason);
                    SetupInfo.Current.HasFallbackToAliyun = true;
                    url = SetupInfo.Current.DownLoadFallbackURL;
                }
            }

            diagnostics.SendComplete(fileSize);
            // Records the host that finally succeeded, once per process. AnalysisData.AddUserKid
            // later reports it as "host_fail".
            if (SetupInfo.Current.IsBunnyDownloadRole && !SetupInfo.Current.BunnyFirstDownloadReported)
            {
                SetupInfo.Current.BunnyHostResult = new Uri(url).Host;
                SetupInfo.Current.BunnyFirstDownloadReported = true;
            }
            SendNetPowerTools.TrackInstallerDownloadSuccess();
            SendNetPowerTools.TrackDownOverDataNum(fileSize);
            // Whole seconds, truncated, including any failed first attempt.
            SendNetPowerTools.TrackDownloadSeconds((int)stopwatch.Elapsed.TotalSeconds);
            return true;
        }

        /// <summary>
        /// FileMode.Create truncates any existing file. Progress fires after each 2 KB chunk, with
        /// total -1 when the server sends no length. A short body throws
        /// IOException("file_incomplete"), which ClassifyError maps to "file_incomplete".
        /// </summary>
        private static long DownloadFile(string url, string locationPath, Action<long, long> onProgress)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            using (Stream st = httpWebResponse.GetResponseStream())
            using (Stream so = new FileStream(locationPath, FileMode.Create))
            {
                long allLength = httpWebResponse.ContentLength;
                long totalDownloadedByte = 0;
                byte[] by = new byte[1024 * 2];
                int osize = st.Read(by, 0, by.Length);
                while (osize > 0)
                {
                    totalDownloadedByte = osize + totalDownloadedByte;
                    so.Write(by, 0, osize);
                    onProgress(totalDownloadedByte, allLength);
                    osize = st.Read(by, 0, by.Length);
                }
                if (allLength > 0 && totalDownloadedByte < allLength)
                {
                    throw new IOException("file_incomplete");
                }
                return totalDownloadedByte;
            }
        }
    }

    /// <summary>
    /// Target shape for the getDownloadUrl JSON; JavaScriptSerializer fills these properties by
    /// name.
    /// </summary>
    public class  DownloadDataModel
    {
        public bool Succ { get; set; }
        public int StatusCode { get; set; }
        public string Msg { get; set; }
        public string Data { get; set; }
        public long  Time { get; set; }
    }
}
