/*
 * Checks the payload SendNetPowerTools sends for an analytics event, as captured by a LocalServer
 * standing in for the analytics endpoint. The payload is gzip-compressed JSON carrying the event
 * name, state, fail reason, role and keyword. Each test clears AnalysisData's private static
 * StandardData through reflection, so the shared data is rebuilt from the role file and SemDic
 * that the test sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DLLErrorSetup.Accounts;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class AnalyticsTests
    {
        [Fact]
        public void TrackedStepReachesTheServerAsGzippedJsonWithRoleAndKid()
        {
            LocalServer sink = LocalServer.UseLocalAnalytics();
            // 公共数据只组装一次：清掉之前测试留下的，让本测试的角色文件与 SemDic 生效
            typeof(AnalysisData).GetField("StandardData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // The role file's contents are expected to come back as "package_rule".
            File.WriteAllText(AccountConfig.locationRolePath, "b");
            // The "keywordId" entry is expected to appear in the payload as "kid".
            SendNetPowerTools.SemDic = new Dictionary<string, object> { { "keywordId", "k-9" } };

            // 带引号、反斜杠与换行的原因，以及读不到的设备信息（Mono 下为 null），都须是合法 JSON
            const string reason = "C:\\Temp\\\"reason-1\"\nline 2";
            SendNetPowerTools.TrackInstallerCheck("analytics-test", reason);

            string json = null;
            // The request is picked out by its state string, because the sink can hold other
            // events. The loop polls for about 10 seconds.
            for (int i = 0; i < 100 && json == null; i++)
            {
                Thread.Sleep(100);
                json = sink.Requests.Select(request => LocalServer.GunzipPart(request, "body"))
                    .FirstOrDefault(text => text != null && text.Contains("\"state\": \"analytics-test\""));
            }
            Assert.NotNull(json);
            Assert.Contains("\"en\": \"install_progress\"", json);
            // Parsing the JSON and comparing the value checks the escaping of the quotes,
            // backslashes and newline by a full round trip.
            Assert.Equal(reason, (string)JObject.Parse(json)["ep"]["failReason"]);
            Assert.Contains("\"package_rule\": \"b\"", json);
            Assert.Contains("\"kid\": \"k-9\"", json);
        }

        [Fact]
        public void EveryEventOfAnAdWithoutKeywordCarriesTheHostFailureAndClipsTo500()
        {
            LocalServer sink = LocalServer.UseLocalAnalytics();
            typeof(AnalysisData).GetField("StandardData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // SemDic has a group id but no keyword id.
            SendNetPowerTools.SemDic = new Dictionary<string, object> { { "groupid", "g-3" } };
            // This first event builds the shared data while BunnyHostResult is still empty. If the
            // second event still shows the host, the value is read for each event rather than
            // frozen into that shared data.
            SendNetPowerTools.TrackInstallerCheck("analytics-first", "");
            SetupInfo.Current.BunnyHostResult = "bunny.example";
            try
            {
                // A 600-character reason, which must reach the server cut to exactly 500
                // characters.
                SendNetPowerTools.TrackInstallerCheck("analytics-second", new string('x', 600));
            }
            finally
            {
                // Reset in finally because SetupInfo.Current is shared with the download tests.
                SetupInfo.Current.BunnyHostResult = "";
            }

            JObject second = null;
            for (int i = 0; i < 100 && second == null; i++)
            {
                Thread.Sleep(100);
                string json = sink.Requests.Select(request => LocalServer.GunzipPart(request, "body"))
                    .FirstOrDefault(text => text != null && text.Contains("\"state\": \"analytics-second\""));
                second = json == null ? null : JObject.Parse(json);
            }
            Assert.NotNull(second);
            Assert.Equal("bunny.example", (string)second["u"]["host_fail"]);
            Assert.Equal(500, ((string)second["ep"]["failReason"]).Length);
        }
    }
}
