/*
 * Checks CalrefenDownloadDiagnostics: the error type, percentage and country fields in its JSON,
 * and that only a download from the expected host writes lines to calrefen_download_event.txt.
 * Private static geo fields are preset through reflection. The default web proxy points at a
 * LocalServer that answers 404 to every request, and it is restored in finally.
 */
using System.IO;
using System.Net;
using System.Reflection;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using DLLErrorSetup.Until;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void CalrefenDownloadIsRecordedAndOtherHostsAreNot()
        {
            LocalServer.UseLocalAnalytics();
            // 地理信息视为已取到、HEAD 探测走本机代理：测试不连外网
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            // Marks the geo lookup as already done, so the preset country and ISP are used instead
            // of a lookup.
            typeof(CalrefenDownloadDiagnostics).GetField("geoRequested", flags).SetValue(null, true);
            typeof(CalrefenDownloadDiagnostics).GetField("country", flags).SetValue(null, "CN");
            typeof(CalrefenDownloadDiagnostics).GetField("isp", flags).SetValue(null, "isp-1");
            string logPath = Utils.CreateUserRoleFilePath("calrefen_download_event.txt", SetupInfo.Current.Role_OutermostFolder);
            File.Delete(logPath);
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            using (var server = new LocalServer((request, index) => LocalServer.Reply(404, "")))
            {
                WebRequest.DefaultWebProxy = new WebProxy(server.Url);
                try
                {
                    var diagnostics = new CalrefenDownloadDiagnostics();
                    diagnostics.Begin("http://download.example/DLLFixer.exe");
                    // 50 of 200 bytes, which the JSON reports as download_percent "25".
                    diagnostics.RecordProgress(50, 200);
                    // The "(404)" in the message is expected to become the error type "http_404".
                    diagnostics.RecordFailure("download failed", new WebException("The remote server returned an error: (404) Not Found."), "");
                    diagnostics.SendCalrefenFailBeforeFallback("download failed");
                    string json = diagnostics.BuildJson();
                    Assert.Contains("\"error_type\":\"http_404\"", json);
                    Assert.Contains("\"download_percent\":\"25\"", json);
                    Assert.Contains("\"country\":\"CN\"", json);

                    var other = new CalrefenDownloadDiagnostics();
                    // A loopback download host, different from the first instance's, for which
                    // nothing should be written even though it fails and then completes.
                    other.Begin(server.Url + "DLLFixer.exe");
                    other.RecordFailure("download failed", new WebException("(404) Not Found"), "");
                    other.SendCalrefenFailBeforeFallback("download failed");
                    other.SendComplete(10);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = proxy;
                }
            }
            string[] lines = File.ReadAllLines(logPath);
            // Both lines come from the first instance: "begin" from Begin, and "fionFail" with the
            // 404 type from SendCalrefenFailBeforeFallback.
            Assert.Equal(2, lines.Length);
            Assert.Contains("statue=begin", lines[0]);
            Assert.Contains("statue=fionFail", lines[1]);
            Assert.Contains("http_404", lines[1]);
        }
    }
}
