/*
 * Runs DownloadHelp.DownloadPackage against two LocalServers, one for the primary (bunny) URL and
 * one for the fallback (aliyun) URL. Each test checks the saved file, the fallback flag, the host
 * recorded in BunnyHostResult and the progress callback. The constructor deletes the saved file
 * and resets the shared SetupInfo flags before every test.
 */
using System;
using System.IO;
using System.Linq;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using DLLErrorSetup.Until;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// 10000 bytes cycling through 0 to 250, so a truncated or reordered save compares unequal.
        /// </summary>
        private static readonly byte[] Package = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251)).ToArray();
        /// <summary>
        /// The path that DownloadPackage is expected to return and write.
        /// </summary>
        private readonly string savePath = Utils.CreateUserRoleFilePath(SetupInfo.Current.MainProjectName, SetupInfo.Current.InstallerDir);

        public DownloadTests()
        {
            LocalServer.UseLocalAnalytics();
            File.Delete(savePath);
            SetupInfo.Current.IsBunnyDownloadRole = true;
            SetupInfo.Current.HasFallbackToAliyun = false;
            SetupInfo.Current.BunnyFirstDownloadReported = false;
            SetupInfo.Current.BunnyHostResult = "";
        }

        private static LocalServer Serve(int status)
        {
            // Every request gets the same status with the whole package as the body.
            return new LocalServer((request, index) => Tuple.Create(status, Package));
        }

        private static void PointAt(LocalServer first, LocalServer fallback)
        {
            SetupInfo.Current.DownLoadURL = first.Url + "DLLFixer.exe";
            SetupInfo.Current.DownLoadFallbackURL = fallback.Url.Replace("127.0.0.1", "localhost") + "DLLFixer.exe";
        }

        [Fact]
        public void BunnyFailureFallsBackOnceAndSavesThePackage()
        {
            long lastReceived = 0;
            long lastTotal = 0;
            using (var bunny = Serve(404))
            using (var aliyun = Serve(200))
            {
                PointAt(bunny, aliyun);
                Assert.True(DownloadHelp.DownloadPackage((received, total) => { lastReceived = received; lastTotal = total; }, out string path, out string failReason));
                Assert.Equal(savePath, path);
                // A single request shows the primary URL is not retried after a 404 before the
                // fallback is tried.
                Assert.Single(bunny.Requests);
            }
            Assert.Equal(Package, File.ReadAllBytes(savePath));
            Assert.True(SetupInfo.Current.HasFallbackToAliyun);
            Assert.Equal("localhost", SetupInfo.Current.BunnyHostResult);
            Assert.Equal(Package.Length, lastReceived);
            // The last progress call reports the full length both as received and as total.
            Assert.Equal(Package.Length, lastTotal);
        }

        [Fact]
        public void BothUrlsFailingLeaveNoFile()
        {
            using (var bunny = Serve(404))
            using (var aliyun = Serve(-1))
            {
                PointAt(bunny, aliyun);
                // A null progress callback is accepted.
                Assert.False(DownloadHelp.DownloadPackage(null, out string path, out string failReason));
                Assert.Single(aliyun.Requests);
                Assert.NotEmpty(failReason);
            }
            Assert.False(File.Exists(savePath));
            // After both URLs fail, no host is recorded.
            Assert.Equal("", SetupInfo.Current.BunnyHostResult);
        }

        [Fact]
        public void FirstUrlThatServesTriesNoFallback()
        {
            using (var bunny = Serve(200))
            using (var aliyun = Serve(200))
            {
                PointAt(bunny, aliyun);
                Assert.True(DownloadHelp.DownloadPackage(null, out string path, out string failReason));
                Assert.Empty(aliyun.Requests);
            }
            Assert.False(SetupInfo.Current.HasFallbackToAliyun);
            Assert.Equal("127.0.0.1", SetupInfo.Current.BunnyHostResult);
            Assert.Equal(Package, File.ReadAllBytes(savePath));
        }
    }
}
