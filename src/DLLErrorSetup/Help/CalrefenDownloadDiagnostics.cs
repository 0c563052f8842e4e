/*
 * Collects timing, size, DNS, HTTP and error details for one download and posts them as JSON
 * events. This happens only when the URL's host equals CalrefenHost; for any other host every
 * public method returns at once. Callers use Begin for each attempt, RecordProgress during the
 * transfer, then either RecordFailure (optionally followed by SendCalrefenFailBeforeFallback) or
 * SendComplete. Each "begin", "fionFail" or "Complet" event is appended to a local log file and
 * sent through PostClient. Country and ISP are static fields shared by all instances and come from
 * public geo-IP services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DLLErrorSetup.Common;
using DLLErrorSetup.Models;
using DLLErrorSetup.Until;

namespace DLLErrorSetup.Help
{
    public class CalrefenDownloadDiagnostics
    {
        /// <summary>
        /// Compared to the download URL's host ignoring case; it decides whether any diagnostics
        /// are gathered.
        /// </summary>
        private const string CalrefenHost = "download.example";
        /// <summary>
        /// Cap applied by ClipValue to every JSON value, including numbers once they are turned
        /// into text.
        /// </summary>
        private const int ValueMaxLength = 500;

        /// <summary>
        /// Tried in order by LoadGeoInfo. The first response that yields a country or an ISP ends
        /// the loop.
        /// </summary>
        private static readonly string[] GeoIpUrls = new string[]
        {
            "https://ipapi.co/json/",
            "https://ipinfo.io/json",
            "http://ip-api.com/json/?fields=status,countryCode,country,isp,org,as,query",
            
        };

        /// <summary>
        /// geoRequested is read and set under this lock, so the background lookup starts at most
        /// once per process.
        /// </summary>
        private static readonly object GeoLock = new object();
        private static bool geoRequested = false;
        private static string country = "";
        private static string isp = "";

        /// <summary>
        /// DateTime.MinValue means "not recorded yet", and contentLength -1 means "unknown". The
        /// Get*Ms and GetDownloadPercent helpers rely on these sentinels.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;
        private DateTime firstByteTime = DateTime.MinValue;
        private DateTime endTime = DateTime.MinValue;
        private string downloadUrl = "";
        private string downloadHost = "";
        private string dnsResult = "";
        private string cdnServer = "";
        private long bytesReceived = 0;
        private long contentLength = -1;
        private string httpStatusCode = "";
        private string webExceptionStatus = "";
        private string errorType = "";
        private string rawError = "";
        private string cancelSource = "";
        private string fallbackReason = "";

        public bool IsCalrefenDownload
        {
            get { return string.Equals(downloadHost, CalrefenHost, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Resets every per-attempt field, so one instance can be reused for a fallback attempt.
        /// The URL and host are stored before the host check, so a non-matching URL switches the
        /// instance off until the next Begin. DNS resolution, a possible synchronous geo lookup and
        /// a HEAD probe with a 3 s timeout all run before the "begin" event, on the caller's
        /// thread.
        /// </summary>
        public void Begin(string url)
        {
            downloadUrl = url ?? "";
            downloadHost = GetHost(downloadUrl);
            if (!IsCalrefenDownload)
            {
                return;
            }

            EnsureGeoInfoAsync();
            startTime = DateTime.Now;
            firstByteTime = DateTime.MinValue;
            endTime = DateTime.MinValue;
            bytesReceived = 0;
            contentLength = -1;
            httpStatusCode = "";
            webExceptionStatus = "";
            errorType = "";
            rawError = "";
            cancelSource = "";
            fallbackReason = "";
            cdnServer = "";
            dnsResult = ResolveDns(downloadHost);
            // The background lookup may still be running. If either value is still empty, this
            // runs the same lookup synchronously, so the first Begin can query the services twice.
            LoadGeoInfoIfEmpty();

            ProbeHttpHeaders();
            Send("begin");
        }

        /// <summary>
        /// Keeps the latest totals. firstByteTime is set only on the first call with received &gt;
        /// 0.
        /// </summary>
        public void RecordProgress(long received, long total)
        {
            if (!IsCalrefenDownload)
            {
                return;
            }

            bytesReceived = received;
            contentLength = total;
            if (received > 0 && firstByteTime == DateTime.MinValue)
            {
                firstByteTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Records the failure but sends nothing. RecordErrorResponse runs before ClassifyError and
        /// fills httpStatusCode and cdnServer from an attached HTTP response, if there is one.
        /// </summary>
        public void RecordFailure(string reason, Exception error, string source)
        {
            if (!IsCalrefenDownload)
            {
                return;
            }

            endTime = DateTime.Now;
            fallbackReason = reason ?? "";
            cancelSource = source ?? "";
            webExceptionStatus = GetWebExceptionStatus(error);
            RecordErrorResponse(error);
            errorType = ClassifyError(reason, error);
            rawError = BuildRawError(reason, error);
        }

        /// <summary>
        /// Keeps the endTime and error classification from RecordFailure when they exist. A null
        /// reason keeps the earlier fallbackReason.
        /// </summary>
        public void SendCalrefenFailBeforeFallback(string reason)
        {
            if (!IsCalrefenDownload)
            {
                return;
            }

            if (endTime == DateTime.MinValue)
            {
                endTime = DateTime.Now;
            }
            fallbackReason = reason ?? fallbackReason;
            if (string.IsNullOrEmpty(errorType))
            {
                errorType = ClassifyError(reason, null);
            }
            Send("fionFail");
        }

        /// <summary>
        /// The reported size is the larger of the tracked bytes and finalFileSize. Error fields are
        /// cleared, so the "Complet" event carries no failure data.
        /// </summary>
        public void SendComplete(long finalFileSize)
        {
            if (!IsCalrefenDownload)
            {
                return;
            }

            endTime = DateTime.Now;
            bytesReceived = Math.Max(bytesReceived, finalFileSize);
            errorType = "";
            rawError = "";
            webExceptionStatus = "";
            cancelSource = "";
            fallbackReason = "";
            Send("Complet");
        }

        /// <summary>
        /// Every value goes through ClipValue, so the JSON holds only strings; for example
        /// duration_ms is serialized as "1520", not 1520.
        /// </summary>
        public string BuildJson()
        {
            var data = new Dictionary<string, object>
            {
                {"country", country},
                {"isp", isp},
                {"download_role", SetupInfo.Current.DownloadCdnRole},
                {"download_url", downloadUrl},
                {"download_host", downloadHost},
                {"duration_ms", GetDurationMs()},
                {"time_to_first_byte_ms", GetFirstByteMs()},
                {"bytes_received", bytesReceived},
                {"download_percent", GetDownloadPercent()},
                {"error_type", errorType},
                {"raw_error", rawError},
                {"web_exception_status", webExceptionStatus},
                {"http_status_code", httpStatusCode},
                {"cancel_source", cancelSource},
                {"dns_result", dnsResult},
                {"cdn_server", cdnServer},
                {"fallback_reason", fallbackReason}
            };

            var cleanData = new Dictionary<string, object>();
            foreach (var item in data)
            {
                cleanData[item.Key] = ClipValue(item.Value);
            }

            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(cleanData);
        }

        /// <summary>
        /// Fills country and ISP synchronously if they are still missing, then logs and posts. Any
        /// exception is swallowed, so diagnostics never interrupt the download.
        /// </summary>
        private void Send(string statue)
        {
            try
            {
                LoadGeoInfoIfEmpty();
                string msg = BuildJson();
                SaveFionMsg(statue, msg);
                PostClient.SendCalrefenClineDown(statue, msg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one tab-separated line with a millisecond timestamp to a file under the role
        /// folder. Write failures are ignored.
        /// </summary>
        private void SaveFionMsg(string statue, string fionMsg)
        {
            try
            {
                string logPath = Utils.CreateUserRoleFilePath("calrefen_download_event.txt", SetupInfo.Current.Role_OutermostFolder);
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\tstatue={1}\tFionMsg={2}", DateTime.Now, statue, fionMsg);
                File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 0 unless both start and end were recorded; negative spans are clamped to 0.
        /// </summary>
        private long GetDurationMs()
        {
            if (startTime == DateTime.MinValue || endTime == DateTime.MinValue)
            {
                return 0;
            }
            return Math.Max(0, (long)(endTime - startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Returns -1 when no byte has arrived yet, which keeps "no data" apart from a 0 ms first
        /// byte.
        /// </summary>
        private long GetFirstByteMs()
        {
            if (startTime == DateTime.MinValue || firstByteTime == DateTime.MinValue)
            {
                return -1;
            }
            return Math.Max(0, (long)(firstByteTime - startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Returns "" when the total is unknown. For example, 512 of 2048 gives "25" and 1 of 3
        /// gives "33.33", formatted with the current culture's decimal separator.
        /// </summary>
        private string GetDownloadPercent()
        {
            if (contentLength <= 0)
            {
                return "";
            }
            return (bytesReceived * 100.0 / contentLength).ToString("0.##");
        }

        private static string ClipValue(object value)
        {
            string valueText = value == null ? "" : value.ToString();
            if (valueText.Length > ValueMaxLength)
            {
                return valueText.Substring(0, ValueMaxLength);
            }
            return valueText;
        }

        /// <summary>
        /// Empty, relative or malformed URLs give "", which never matches CalrefenHost.
        /// </summary>
        private static string GetHost(string url)
        {
            try
            {
                return new Uri(url).Host;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A blocking lookup. Failures, including an empty host, are stored as "dns_error:" plus
        /// the message instead of being thrown.
        /// </summary>
        private static string ResolveDns(string host)
        {
            try
            {
                var addresses = System.Net.Dns.GetHostAddresses(host);
                return string.Join(",", addresses.Select(ip => ip.ToString()));
            }
            catch (Exception ex)
            {
                return "dns_error:" + ex.Message;
            }
        }

        private static string GetWebExceptionStatus(Exception error)
        {
            var webError = error as WebException;
            return webError == null ? "" : webError.Status.ToString();
        }

        /// <summary>
        /// Joins the reason, the exception and its inner exception with ';'. For reason
        /// "file_incomplete" and the IOException from DownloadFile, this gives
        /// "reason=file_incomplete;type=System.IO.IOException;message=file_incomplete;hresult=…".
        /// WebException status and the HTTP status are added when present.
        /// </summary>
        private static string BuildRawError(string reason, Exception error)
        {
            try
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(reason))
                {
                    parts.Add("reason=" + reason);
                }
                if (error != null)
                {
                    parts.Add("type=" + error.GetType().FullName);
                    parts.Add("message=" + error.Message);
                    parts.Add("hresult=" + error.HResult.ToString());
                    if (error.InnerException != null)
                    {
                        parts.Add("inner_type=" + error.InnerException.GetType().FullName);
                        parts.Add("inner_message=" + error.InnerException.Message);
                        parts.Add("inner_hresult=" + error.InnerException.HResult.ToString());
                    }
                    var webError = error as WebException;
                    if (webError != null)
                    {
                        parts.Add("web_status=" + webError.Status.ToString());
                        var response = webError.Response as HttpWebResponse;
                        if (response != null)
                        {
                            parts.Add("http_status=" + ((int)response.StatusCode).ToString());
                            parts.Add("http_status_desc=" + response.StatusDescription);
                        }
                    }
                }
                return string.Join(";", parts);
            }
            catch (Exception ex)
            {
                return "raw_error_build_failed:" + ex.Message;
            }
        }

        /// <summary>
        /// Acts only for a WebException carrying an HttpWebResponse; otherwise the existing status
        /// and server values stay.
        /// </summary>
        private void RecordErrorResponse(Exception error)
        {
            try
            {
                var webError = error as WebException;
                var response = webError == null ? null : webError.Response as HttpWebResponse;
                if (response == null)
                {
                    return;
                }
                httpStatusCode = ((int)response.StatusCode).ToString();
                string server = response.Headers["Server"];
                if (!string.IsNullOrEmpty(server))
                {
                    cdnServer = server;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a HEAD request through the system proxy with default credentials and 3 s timeouts,
        /// taking status, Server header and length. Length is taken only if it is still unknown.
        /// 4xx and 5xx answers arrive as WebException and are read through RecordErrorResponse.
        /// </summary>
        private void ProbeHttpHeaders()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                request.Method = "HEAD";
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.Proxy = WebRequest.DefaultWebProxy;
                if (request.Proxy != null)
                {
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    httpStatusCode = ((int)response.StatusCode).ToString();
                    string server = response.Headers["Server"];
                    if (!string.IsNullOrEmpty(server))
                    {
                        cdnServer = server;
                    }
                    if (contentLength <= 0 && response.ContentLength > 0)
                    {
                        contentLength = response.ContentLength;
                    }
                }
            }
            catch (WebException webError)
            {
                RecordErrorResponse(webError);
                webError.Response?.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Substring checks run first, in fixed order, on the lowercased reason plus message. For
        /// example, "...(404) Not Found." gives "http_404", and any text containing "cancel" wins
        /// over a status number. WebException status is checked only when no text rule matched.
        /// Empty text gives "".
        /// </summary>
        private static string ClassifyError(string reason, Exception error)
        {
            string text = ((reason ?? "") + " " + (error == null ? "" : error.Message)).ToLowerInvariant();
            WebException webError = error as WebException;

            if (text.Contains("first_response_timeout")) return "first_response_timeout";
            if (text.Contains("no_progress_timeout")) return "no_progress_timeout";
            if (text.Contains("file_incomplete")) return "file_incomplete";
            if (text.Contains("cancel")) return "client_cancel";
            if (text.Contains("403")) return "http_403";
            if (text.Contains("404")) return "http_404";
            if (text.Contains("416")) return "http_416";
            if (text.Contains("reset") || text.Contains("forcibly closed")) return "connection_reset";
            if (text.Contains("tls") || text.Contains("ssl") || text.Contains("trust")) return "tls_error";
            if (text.Contains("dns") || text.Contains("name resolution")) return "dns_error";

            if (webError != null)
            {
                if (webError.Status == WebExceptionStatus.Timeout) return "connect_timeout";
                if (webError.Status == WebExceptionStatus.NameResolutionFailure) return "dns_error";
                if (webError.Status == WebExceptionStatus.TrustFailure || webError.Status == WebExceptionStatus.SecureChannelFailure) return "tls_error";
                if (webError.Status == WebExceptionStatus.ReceiveFailure || webError.Status == WebExceptionStatus.ConnectionClosed) return "connection_reset";
            }

            return string.IsNullOrEmpty(text.Trim()) ? "" : "unknown";
        }

        /// <summary>
        /// The lock guards only the flag. The lookup itself runs on the thread pool, so the caller
        /// does not wait.
        /// </summary>
        private static void EnsureGeoInfoAsync()
        {
            lock (GeoLock)
            {
                if (geoRequested)
                {
                    return;
                }
                geoRequested = true;
            }

            Task.Run(() => LoadGeoInfo());
        }

        /// <summary>
        /// Skips the network only when both country and ISP are known.
        /// </summary>
        private static void LoadGeoInfoIfEmpty()
        {
            if (!string.IsNullOrEmpty(country) && !string.IsNullOrEmpty(isp))
            {
                return;
            }
            LoadGeoInfo();
        }

        /// <summary>
        /// Each service gets 2.5 s timeouts. Each parsed response overwrites both fields, and the
        /// loop stops at the first one giving either value. Failed services are skipped silently.
        /// </summary>
        private static void LoadGeoInfo()
        {
            foreach (string geoUrl in GeoIpUrls)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(geoUrl);
                    request.Method = "GET";
                    request.Timeout = 2500;
                    request.ReadWriteTimeout = 2500;
                    request.Proxy = WebRequest.DefaultWebProxy;
                    if (request.Proxy != null)
                    {
                        request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    }

                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string json = reader.ReadToEnd();
                        var serializer = new JavaScriptSerializer();
                        var dict = serializer.Deserialize<Dictionary<string, object>>(json);
                        country = GetFirstValue(dict, "country", "countryCode", "country_code", "country_code2", "c");
                        isp = GetFirstValue(dict, "isp", "org", "organization", "asn_org", "as_name", "as");
                        if (!string.IsNullOrEmpty(country) || !string.IsNullOrEmpty(isp))
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Keys are listed in order of preference, so a full country name wins over a code when a
        /// response has both. Missing or null values fall through to the next key.
        /// </summary>
        private static string GetFirstValue(Dictionary<string, object> dict, params string[] keys)
        {
            if (dict == null)
            {
                return "";
            }
            foreach (string key in keys)
            {
                if (dict.ContainsKey(key) && dict[key] != null)
                {
                    return dict[key].ToString();
                }
            }
            return "";
        }
    }
}
