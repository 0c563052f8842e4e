/*
 * Tests AdsHelper.GetAdvertisementByFileNameAsync against an advertisement cache named after the
 * running executable, kept in the account folder under AppData. Each test writes the cache JSON
 * and the DLLFixer_Advertisement.txt marker itself, then checks SendNetPowerTools.SemDic, the
 * marker and the stored data path. The call is not awaited, and the assertions run as soon as it
 * returns. The SEM cases switch the shared SetupInfo.Current.Platform to QH360SEM and set it back
 * to Official in finally, so a failure cannot leak that setting into other tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using DLLErrorSetup.Models;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class AdsTests
    {
        [Fact]
        public void CachedAdvertisementOfTheRunningFileLoadsIntoSemDic()
        {
            // The cache file is keyed by the test host's own executable name, taken from the
            // current process's main module.
            string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
            Directory.CreateDirectory(folder);
            // With no earlier ExeName or marker file present, the test can see the helper write
            // the marker with the executable name itself.
            File.Delete(Path.Combine(folder, "ExeName.txt"));
            File.Delete(Path.Combine(folder, "DLLFixer_Advertisement.txt"));
            File.WriteAllText(Path.Combine(folder, exeName + ".json"), "{\"keywordid\":\"k-42\",\"groupid\":\"g-7\"}");
            // A fresh dictionary, so keys left by other tests cannot satisfy the assertions.
            SendNetPowerTools.SemDic = new Dictionary<string, object>();

            AdsHelper.GetAdvertisementByFileNameAsync();

            Assert.Equal("k-42", SendNetPowerTools.SemDic["keywordid"]);
            // Besides the JSON's keys, the helper also stores the file name under "fName".
            Assert.Equal(exeName, SendNetPowerTools.SemDic["fName"]);
            Assert.Equal(exeName, File.ReadAllText(Path.Combine(folder, "DLLFixer_Advertisement.txt")));
        }

        [Fact]
        public void CachedAdvertisementOfAnSemBuildLoadsAndKeepsItsPath()
        {
            string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
            Directory.CreateDirectory(folder);
            // This time the marker already names the executable, which is the state a build that
            // has run before would be in.
            File.WriteAllText(Path.Combine(folder, "DLLFixer_Advertisement.txt"), exeName);
            File.WriteAllText(Path.Combine(folder, exeName + ".json"), "{\"keywordid\":\"k-8\"}");
            // Cleared, so the assertion on the path proves that this call set it.
            AdsHelper.dllRepairAdvertisementDataFilePath = null;
            SetupInfo.Current.Platform = PublishPlatform.QH360SEM;
            try
            {
                AdsHelper.GetAdvertisementByFileNameAsync();
            }
            finally
            {
                SetupInfo.Current.Platform = PublishPlatform.Official;
            }

            Assert.Equal("k-8", SendNetPowerTools.SemDic["keywordid"]);
            Assert.Equal(Path.Combine(folder, exeName + ".json"), AdsHelper.dllRepairAdvertisementDataFilePath);
        }

        [Fact]
        public void CutShortAdvertisementOfAnSemBuildIsReportedNotThrown()
        {
            LocalServer sink = LocalServer.UseLocalAnalytics();
            string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "DLLFixer_Advertisement.txt"), exeName);
            // Deliberately cut short, so the JSON cannot be parsed. The test expects the call to
            // return without throwing and an AdvertisementSaveFail analytics event to follow.
            File.WriteAllText(Path.Combine(folder, exeName + ".json"), "{\"keywordid\":\"k-");
            SetupInfo.Current.Platform = PublishPlatform.QH360SEM;
            try
            {
                AdsHelper.GetAdvertisementByFileNameAsync();
            }
            finally
            {
                SetupInfo.Current.Platform = PublishPlatform.Official;
            }

            bool reported = false;
            // The event arrives asynchronously, so the loop polls up to 100 times at 100 ms, about
            // 10 seconds, and unzips the gzip "body" part of each captured request.
            for (int i = 0; i < 100 && !reported; i++)
            {
                Thread.Sleep(100);
                reported = sink.Requests.Any(request => (LocalServer.GunzipPart(request, "body") ?? "").Contains("AdvertisementSaveFail"));
            }
            Assert.True(reported);
        }
    }
}
