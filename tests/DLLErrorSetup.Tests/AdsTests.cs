using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DLLErrorSetup.Common;
using DLLErrorSetup.Help;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class AdsTests
    {
        [Fact]
        public void CachedAdvertisementOfTheRunningFileLoadsIntoSemDic()
        {
            string exeName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
            Directory.CreateDirectory(folder);
            File.Delete(Path.Combine(folder, "ExeName.txt"));
            File.Delete(Path.Combine(folder, "DLLFixer_Advertisement.txt"));
            File.WriteAllText(Path.Combine(folder, exeName + ".json"), "{\"keywordid\":\"k-42\",\"groupid\":\"g-7\"}");
            SendNetPowerTools.SemDic = new Dictionary<string, object>();

            AdsHelper.GetAdvertisementByFileNameAsync();

            Assert.Equal("k-42", SendNetPowerTools.SemDic["keywordid"]);
            Assert.Equal(exeName, SendNetPowerTools.SemDic["fName"]);
            Assert.Equal(exeName, File.ReadAllText(Path.Combine(folder, "DLLFixer_Advertisement.txt")));
        }
    }
}
