using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DLLErrorSetup.Accounts;
using DLLErrorSetup.Help;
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
            typeof(AnalysisData).GetField("StanderData", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            File.WriteAllText(AccountConfig.locationRolePath, "b");
            SendNetPowerTools.SemDic = new Dictionary<string, object> { { "keywordId", "k-9" } };

            SendNetPowerTools.TrackInstallerCheck("analytics-test", "reason-1");

            string json = null;
            for (int i = 0; i < 100 && json == null; i++)
            {
                Thread.Sleep(100);
                json = sink.Requests.Select(request => LocalServer.GunzipPart(request, "body"))
                    .FirstOrDefault(text => text != null && text.Contains("\"state\": \"analytics-test\""));
            }
            Assert.NotNull(json);
            Assert.Contains("\"en\": \"install_progress\"", json);
            Assert.Contains("\"failReason\": \"reason-1\"", json);
            Assert.Contains("\"package_rule\": \"b\"", json);
            Assert.Contains("\"kid\": \"k-9\"", json);
        }
    }
}
