using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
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
            // xUnit makes a new instance for each test, so every test starts with SemDic holding
            // only this key.
            SendNetPowerTools.SemDic = new Dictionary<string, object> { { "orginUrl", "https://www.site-b.example/landing?x=1" } };
        }

        [Fact]
        public void AccountConfigGivesTheBaiduTokenOfTheLandingPage()
        {
            const string json = "{\"BDConfig\":{\"site-a.example\":\"token-a\",\"site-b.example\":\"token-b\"}}";
            // Cleared, so only this download can set the token.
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
            // The replies are handed out in request order: a 500, then JSON cut short, then a
            // valid config with an empty BDConfig. Only the third download should succeed and call
            // SureDelegate.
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
                // Neither failed download may fire the callback.
                Assert.Equal(0, sureCount);
                Assert.True(accountConfig.DownLoadAccountConfig());
            }
            Assert.Equal(1, sureCount);
        }

        [Fact]
        public void ConversionThatCannotBeSentIsReportedWithItsOwnError()
        {
            string url;
            using (var server = new LocalServer((request, index) => LocalServer.Reply(200, "")))
            {
                url = server.Url;
            }
            typeof(PostClient).GetField("QHApi", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, url);
            // A 360 click id, so there is a 360 conversion to send to the closed QHApi port. The
            // error comes back as the returned text rather than as a thrown exception.
            SendNetPowerTools.SemDic["qhclickid"] = "click-1";
            SetupInfo.Current.Platform = PublishPlatform.QH360SEM;
            try
            {
                Assert.Contains("WebException", PostClient.SendEventToBaidu("", BDConvertType.Install));
            }
            finally
            {
                SetupInfo.Current.Platform = PublishPlatform.Official;
            }

            // 连不上、收下请求却不应答：报出原来的 WebException，而不是空引用
            var error = Record.Exception(() => typeof(PostClient).GetMethod("HTTPGetNormal", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { url }));
            // Reflection wraps whatever HTTPGetNormal throws in a TargetInvocationException, so
            // the original error is the inner exception.
            Assert.IsType<WebException>(error.InnerException);
            // A listener that accepts one connection, reads the request and closes without writing
            // any response.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Task.Run(() =>
            {
                using (TcpClient client = silent.AcceptTcpClient())
                {
                    client.GetStream().Read(new byte[65536], 0, 65536);
                }
            });
            typeof(PostClient).GetField("baiduAPI", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
            // With the platform back at Official, this send is expected to go to baiduAPI, and the
            // dropped connection must come back as a WebException message.
            Assert.Contains("WebException", PostClient.SendEventToBaidu("", BDConvertType.Install));
            silent.Stop();
        }

        [Fact]
        public void QH360SemTakesSignAndSecretOfTheLandingPage()
        {
            var site = new Dictionary<string, object> { { "sign", "sign-b" }, { "secret", "secret-b" } };
            // QH360Config maps each site host to its own dictionary holding "sign" and "secret".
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
