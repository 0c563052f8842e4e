/*
 * Loads ad-campaign data for the running executable into the shared SendNetPowerTools.SemDic
 * dictionary and caches it as JSON under the account folder in the roaming application-data
 * directory. A pointer text file holds the executable name whose cache should be read, so a
 * renamed copy of the program keeps using data cached under the earlier name. The Official
 * platform takes its own path, which also sets an "fName" entry to the first-seen executable name.
 * Every other platform reads the cache or fetches once. Fetches go through
 * PostClient.GetSEMInfoYandexAds on a worker thread, and outcomes are reported through
 * SendNetPowerTools.TrackInstallerCheck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json;
using DLLErrorSetup.Models;
using DLLErrorSetup.Common;

namespace DLLErrorSetup.Help
{
    public class AdsHelper
    {
        /// <summary>
        /// Base name of the pointer file. With ".txt" appended, the file holds the executable name
        /// whose JSON cache should be loaded.
        /// </summary>
        static string DLLRepairAdvertisement = "DLLFixer_Advertisement";

        /// <summary>
        /// Full path of the JSON file that last filled SemDic. It is set only after a successful
        /// load or fetch, so it stays null when nothing was loaded.
        /// </summary>
        public static string dllRepairAdvertisementDataFilePath;

        /// <summary>
        /// Name written into the "fName" entry. Once it is non-blank, InitializeOfficialFileName
        /// returns early, so the disk is read at most once per process after a successful run.
        /// </summary>
        private static string officialFileName;

        public static void InitializeOfficialFileName()
        {
            // Runs only on the Official platform and only until a name has been resolved. Later
            // calls skip all file work and the SemDic update.
            if (SetupInfo.Current.Platform != PublishPlatform.Official || !string.IsNullOrWhiteSpace(officialFileName))
            {
                return;
            }

            try
            {
                officialFileName = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
                Directory.CreateDirectory(filePath);

                // "ExeName.txt" is separate from the advertisement pointer file, and the first
                // name stored in it wins. For example, if setup.exe ran first and the program is
                // later run as setup(1).exe, officialFileName becomes "setup.exe" again.
                string pointerPath = Path.Combine(filePath, "ExeName.txt");
                string savedExeName = File.Exists(pointerPath) ? File.ReadAllText(pointerPath, Encoding.UTF8).Trim() : null;
                if (string.IsNullOrWhiteSpace(savedExeName))
                {
                    File.WriteAllText(pointerPath, officialFileName, Encoding.UTF8);
                }
                else
                {
                    officialFileName = savedExeName;
                }
            }
            catch
            {
            }

            if (SendNetPowerTools.SemDic == null)
            {
                SendNetPowerTools.SemDic = new Dictionary<string, object>();
            }
            ApplyOfficialFileName(SendNetPowerTools.SemDic);
        }

        private static void ApplyOfficialFileName(Dictionary<string, object> data)
        {
            // Fills "fName" only when it is absent or blank, so a value already present in cached
            // or fetched data is kept.
            if (!string.IsNullOrWhiteSpace(officialFileName) &&
                (!data.TryGetValue("fName", out object fileName) || string.IsNullOrWhiteSpace(Convert.ToString(fileName))))
            {
                data["fName"] = officialFileName;
            }
        }

        /// <summary>
        /// Returns true only when the cache file exists and parses to a non-empty dictionary; only
        /// then are SemDic and the cache path replaced. Any read or parse error yields false, so
        /// the caller falls through to the next source.
        /// </summary>
        private static bool TryLoadOfficialAdvertisement(string directory, string exeName)
        {
            try
            {
                // Path.GetFileName drops any directory part held in the pointer file, which keeps
                // the lookup inside the account folder.
                string dataPath = Path.Combine(directory, Path.GetFileName(exeName) + ".json");
                if (!File.Exists(dataPath))
                {
                    return false;
                }

                Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(dataPath));
                if (data == null || data.Count == 0)
                {
                    return false;
                }

                ApplyOfficialFileName(data);
                SendNetPowerTools.SemDic = data;
                dllRepairAdvertisementDataFilePath = dataPath;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries three sources in order: the cache named by the pointer file, the cache for the
        /// current executable name, and finally a network fetch whose result is written to disk as
        /// that executable's cache.
        /// </summary>
        private static async Task GetOfficialAdvertisementByFileNameAsync()
        {
            InitializeOfficialFileName();

            try
            {
                string exeName = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SetupInfo.Current.AccountFolder);
                Directory.CreateDirectory(directory);

                string pointerPath = Path.Combine(directory, DLLRepairAdvertisement + ".txt");
                string savedExeName = File.Exists(pointerPath) ? File.ReadAllText(pointerPath).Trim() : null;
                // A pointer that names a missing or empty cache falls through, and the pointer is
                // then rewritten to the current name so that later runs look for this executable's
                // cache.
                if (!string.IsNullOrWhiteSpace(savedExeName) && TryLoadOfficialAdvertisement(directory, savedExeName))
                {
                    return;
                }

                File.WriteAllText(pointerPath, exeName, Encoding.UTF8);
                if (TryLoadOfficialAdvertisement(directory, exeName))
                {
                    return;
                }

                // The fetch starts with retry count 3. GetSEMInfoYandexAds recurses only while the
                // incremented count stays below 5, so at most two requests are made: one at 3 and
                // one at 4.
                Dictionary<string, object> data = await Task.Run(() => PostClient.GetSEMInfoYandexAds(exeName, 3));
                // A null or empty result writes no cache, so the next run tries the network again.
                // SemDic keeps what InitializeOfficialFileName gave it.
                if (data == null || data.Count == 0)
                {
                    return;
                }

                ApplyOfficialFileName(data);
                SendNetPowerTools.SemDic = data;
                string dataPath = Path.Combine(directory, exeName + ".json");
                File.WriteAllText(dataPath, JsonConvert.SerializeObject(data, Formatting.Indented), Encoding.UTF8);
                dllRepairAdvertisementDataFilePath = dataPath;
                SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveSucess", "succ");
            }
            catch (Exception exception)
            {
                // Every failure in the chain, including a failed cache write, is reported with its
                // message instead of thrown, because the caller is async void and could not
                // observe it.
                SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveFail", exception.Message);
            }
        }

        /// <summary>
        /// async void: callers cannot await completion, so SemDic may still be unfilled when this
        /// call returns. In the non-Official path, a fresh fetch happens only when no cache file
        /// exists for the current executable name.
        /// </summary>
        public static async void GetAdvertisementByFileNameAsync()
        {
            if (SetupInfo.Current.Platform == PublishPlatform.Official)
            {
                await GetOfficialAdvertisementByFileNameAsync();
                return;
            }

            try
            {
                //1---存文件没有内容
                //2---存文件没有json
                //3--文件夹没有创建
                //4--json有数据
                string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string exeName = System.IO.Path.GetFileName(exePath);
                var ApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string filePath = System.IO.Path.Combine(ApplicationData, SetupInfo.Current.AccountFolder);

                if (!System.IO.Directory.Exists(filePath))
                {
                    System.IO.Directory.CreateDirectory(filePath);
                }

                // On the first run there is no pointer file. It is created with the current name,
                // and control falls through to the fetch below.
                string advertisementFilePath = System.IO.Path.Combine(filePath, DLLRepairAdvertisement + ".txt");
                //如果没有文件也没有txt创建txt并直接获取单子
                if (!System.IO.File.Exists(advertisementFilePath))
                {
                    System.IO.File.WriteAllText(advertisementFilePath, exeName, Encoding.UTF8);
                }
                else {
                    //有文件  判断文件是否存在
                    string savedExeName = System.IO.File.ReadAllText(advertisementFilePath);
                    // When the named cache exists, its parsed contents replace SemDic as they are,
                    // with no empty check and no "fName" entry, and the method ends.
                    string dataPath = System.IO.Path.Combine(filePath, savedExeName + ".json");
                    if (System.IO.File.Exists(dataPath))
                    {
                        string json = System.IO.File.ReadAllText(dataPath);
                        SendNetPowerTools.SemDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                        dllRepairAdvertisementDataFilePath = dataPath;
                        return;
                    }
                    // The named cache is missing, so the pointer is redirected to the current
                    // executable before fetching.
                    System.IO.File.WriteAllText(advertisementFilePath, exeName, Encoding.UTF8);
                }

                // The variable is reused for the current executable's JSON cache path, and the
                // fetch runs only when that file does not exist yet.
                advertisementFilePath = System.IO.Path.Combine(filePath, exeName + ".json");
                //如果没有文件就获取,如果有再判断是否存在，如果不存在接再去拿
                if (!System.IO.File.Exists(advertisementFilePath))
                {
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    await Task.Run(() =>
                    {
                        data = PostClient.GetSEMInfoYandexAds(exeName,3);
                    });
                    if (data != null && data.Any())
                    {
                        string advertisementJson = JsonConvert.SerializeObject(data, Formatting.Indented);
                        // The data is written first and then read back and parsed, so SemDic ends
                        // up holding exactly what the cache file contains.
                        File.WriteAllText(advertisementFilePath, advertisementJson);
                        try
                        {
                            string json = System.IO.File.ReadAllText(advertisementFilePath);
                            Dictionary<string, object> msg = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                            //账号信息
                            SendNetPowerTools.SemDic = msg;
                            dllRepairAdvertisementDataFilePath = advertisementFilePath;
                            SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveSucess", "succ");
                        }
                        catch (Exception e)
                        {
                            SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveFail", "");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                SendNetPowerTools.TrackInstallerCheck("AdvertisementSaveFail", exception.Message);
            }
        }
    }
}
