/*
 * Tests AccountConfig.DownLoadAppConfig and InstallVersion's helpers. These pick a role by weight
 * from ab_config and host_ab_config, save the roles and the config locally, and build the primary
 * and fallback package URLs from the host map and the version names. The tests also check that
 * false is returned when no config can be had or the config does not fit the saved role. Local
 * role and config files are deleted first so that earlier runs cannot steer the picks.
 */
using System.Collections.Generic;
using System.IO;
using DLLErrorSetup.Accounts;
using DLLErrorSetup.Common;
using DLLErrorSetup.Until;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class GrayConfigTests
    {
        private static string HostRolePath => Utils.CreateUserRoleFilePath("host_role.txt", SetupInfo.Current.Role_OutermostFolder);

        [Fact]
        public void DownLoadAppConfigPicksRolesKeepsThemAndSetsTheUrls()
        {
            // Every zero-weight entry is skipped, so the picks are fixed: role "b" gives version
            // 5.2.0 and DLLFixer_5.2.0.exe. Host role "bunny_first" supplies the primary URL, and
            // aliyun_control's host becomes the fallback.
            const string json = "{\"config\":{\"isOpen\":true,"
                + "\"ab_config\":[{\"a\":\"0\"},{\"b\":\"1\"}],"
                + "\"host_ab_config\":[{\"aliyun_control\":\"0\"},{\"bunny_first\":\"1\"}],"
                + "\"host\":{\"aliyun_control\":\"https://cdn.example\",\"bunny_first\":\"https://bunny.example/web/package\"},"
                + "\"version\":{\"a\":\"5.1.0\",\"a-name\":\"old.exe\",\"b\":\"5.2.0\",\"b-name\":\"DLLFixer_5.2.0.exe\"}}}";
            File.Delete(SetupInfo.Current.GrayRoleLocationPath);
            File.Delete(AccountConfig.locationRolePath);
            File.Delete(HostRolePath);
            using (var server = new LocalServer((request, index) => LocalServer.Reply(200, json)))
            {
                SetupInfo.Current.GrayUrl = server.Url + "gray.json";
                Assert.True(AccountConfig.DownLoadAppConfig());
                Assert.Single(server.Requests);
            }

            Assert.Equal("5.2.0", SetupInfo.Current.ConfigCurrentVersion);
            Assert.Equal("https://bunny.example/web/package/DLLFixer_5.2.0.exe", SetupInfo.Current.DownLoadURL);
            // The bunny host already ends in /web/package, so only the name is added. The bare
            // cdn.example host gets /web/package/ inserted first.
            Assert.Equal("https://cdn.example/web/package/DLLFixer_5.2.0.exe", SetupInfo.Current.DownLoadFallbackURL);
            // True because the host role picked is "bunny_first".
            Assert.True(SetupInfo.Current.IsBunnyDownloadRole);
            Assert.Equal("b", File.ReadAllText(AccountConfig.locationRolePath));
            Assert.Equal("bunny_first", File.ReadAllText(Utils.CreateUserRoleFilePath("host_ab.txt", SetupInfo.Current.Role_OutermostFolder)));

            // 服务已关闭：第二次读取本地保存的配置与角色
            SetupInfo.Current.ConfigCurrentVersion = "";
            // The server is gone, so these are cleared to show that the second call restores them
            // from the saved config and role files.
            SetupInfo.Current.DownLoadURL = "";
            Assert.True(AccountConfig.DownLoadAppConfig());
            Assert.Equal("b", SetupInfo.Current.ConfigRole);
            Assert.Equal("5.2.0", SetupInfo.Current.ConfigCurrentVersion);
            Assert.Equal("https://bunny.example/web/package/DLLFixer_5.2.0.exe", SetupInfo.Current.DownLoadURL);
        }

        [Fact]
        public void GrayConfigThatCannotBeHadIsReportedToTheCaller()
        {
            File.Delete(SetupInfo.Current.GrayRoleLocationPath);
            using (var server = new LocalServer((request, index) => LocalServer.Reply(500, "")))
            {
                SetupInfo.Current.GrayUrl = server.Url + "gray.json";
                // A 500 with no saved config leaves nothing to fall back on.
                Assert.False(AccountConfig.DownLoadAppConfig());
            }

            // 本地保存的配置缺少 version，角色已存或新选；或所存角色不在 version 中
            File.WriteAllText(AccountConfig.locationRolePath, "a");
            File.WriteAllText(SetupInfo.Current.GrayRoleLocationPath, "{\"config\":{\"isOpen\":true,\"ab_config\":[{\"a\":\"1\"}]}}");
            try
            {
                Assert.False(AccountConfig.DownLoadAppConfig());
                File.Delete(AccountConfig.locationRolePath);
                Assert.False(AccountConfig.DownLoadAppConfig());
                File.WriteAllText(AccountConfig.locationRolePath, "c");
                File.WriteAllText(SetupInfo.Current.GrayRoleLocationPath, "{\"config\":{\"isOpen\":true,\"version\":{\"a\":\"1.0\",\"a-name\":\"f.exe\"}}}");
                Assert.False(AccountConfig.DownLoadAppConfig());
            }
            finally
            {
                // Removed, so later tests do not load this hand-written config.
                File.Delete(SetupInfo.Current.GrayRoleLocationPath);
            }
        }

        [Fact]
        public void TrafficRoleNeverTakesAZeroWeightAndDefaultsToA()
        {
            // 50 draws that all land on "b" show that zero weights are never taken. An empty list
            // falls back to "a".
            var weights = new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "a", "0" } },
                new Dictionary<string, string> { { "b", "0.3" } },
                new Dictionary<string, string> { { "c", "0" } }
            };
            for (int i = 0; i < 50; i++)
            {
                Assert.Equal("b", InstallVersion.configRoleTraffic(weights, true));
            }
            Assert.Equal("a", InstallVersion.configRoleTraffic(new List<Dictionary<string, string>>(), true));
        }

        [Theory]
        [InlineData("https://h.example/web/package/", "https://h.example/web/package/f.exe")]
        [InlineData("https://h.example/package", "https://h.example/package/f.exe")]
        [InlineData("https://h.example", "https://h.example/web/package/f.exe")]
        public void PackageUrlFollowsTheHostForm(string host, string expected)
        {
            // The name's leading slash does not produce a double slash. A host that already ends
            // in /web/package/ is used as it is, a host with some other path gets only the name
            // appended, and a bare host gets /web/package/ added.
            var version = new Dictionary<string, string> { { "a", "1.0" }, { "a-name", "/f.exe" }, { "a-host", host } };
            InstallVersion.GetDownLoadURL(version, "a", false);
            Assert.Equal(expected, SetupInfo.Current.DownLoadURL);
        }

        [Fact]
        public void RoleWithoutNameLeavesTheUrlsAlone()
        {
            SetupInfo.Current.DownLoadURL = "kept";
            SetupInfo.Current.DownLoadFallbackURL = "kept too";
            // A version map without an "a-name" entry still sets the version but leaves both URLs
            // untouched.
            InstallVersion.GetDownLoadURL(new Dictionary<string, string> { { "a", "3.0" } }, "a", false);
            Assert.Equal("3.0", SetupInfo.Current.ConfigCurrentVersion);
            Assert.Equal("kept", SetupInfo.Current.DownLoadURL);
            Assert.Equal("kept too", SetupInfo.Current.DownLoadFallbackURL);
        }
    }
}
