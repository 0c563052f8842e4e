using System.Collections.Generic;
using System.IO;
using DLLErrorSetup.Accounts;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using DLLErrorSetup.Models;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class ConversionTests
    {
        public ConversionTests()
        {
            SendNetPowerTools.SemDic = new Dictionary<string, object> { { "orginUrl", "https://www.site-b.example/landing?x=1" } };
        }

        [Fact]
        public void AccountConfigGivesTheBaiduTokenOfTheLandingPage()
        {
            const string json = "{\"BDConfig\":{\"site-a.example\":\"token-a\",\"site-b.example\":\"token-b\"}}";
            SetupInfo.Current.config_token = "";
            using (var server = new LocalServer((request, index) => LocalServer.Reply(200, json)))
            {
                SetupInfo.Current.url = server.Url + "account.json";
                SetupInfo.Current.AccountLocationPath = Path.Combine(Path.GetTempPath(), "DLLErrorSetup-account.json");
                Assert.True(AccountConfig.CompleteDownConfigFile());
            }
            Assert.Equal("token-b", SetupInfo.Current.config_token);
        }

        [Fact]
        public void AccountConfigDownloadTellsItsCallerWhetherItWorked()
        {
            var replies = new[] { LocalServer.Reply(500, ""), LocalServer.Reply(200, "{\"BDConfig\":{\"site-b.example\":\"token-b\""), LocalServer.Reply(200, "{\"BDConfig\":{}}") };
            var accountConfig = new AccountConfig();
            int sureCount = 0;
            accountConfig.SureDelegate = () => sureCount++;
            using (var server = new LocalServer((request, index) => replies[index]))
            {
                SetupInfo.Current.url = server.Url + "account.json";
                SetupInfo.Current.AccountLocationPath = Path.Combine(Path.GetTempPath(), "DLLErrorSetup-account.json");
                Assert.False(accountConfig.DownLoadAccountConfig());
                Assert.False(accountConfig.DownLoadAccountConfig());
                Assert.Equal(0, sureCount);
                Assert.True(accountConfig.DownLoadAccountConfig());
            }
            Assert.Equal(1, sureCount);
        }

        [Fact]
        public void QH360SemTakesSignAndSecretOfTheLandingPage()
        {
            var site = new Dictionary<string, object> { { "sign", "sign-b" }, { "secret", "secret-b" } };
            SetupInfo.Current.config_dic = new Dictionary<string, object>
            {
                { "QH360Config", new Dictionary<string, object> { { "site-b.example", site } } }
            };
            SetupInfo.Current.Platform = PublishPlatform.QH360SEM;
            try
            {
                PostClient.SetTokenOrSign();
            }
            finally
            {
                SetupInfo.Current.Platform = PublishPlatform.Official;
            }
            Assert.Equal("sign-b", SetupInfo.Current.config_sign);
            Assert.Equal("secret-b", SetupInfo.Current.config_secret);
        }
    }
}
