/*
 * Turns the parsed role configuration into concrete download settings on SetupInfo.Current.
 * SaveConfigFile and GetHostRule each pick a variant by weighted random draw over an "ab_config"
 * or "host_ab_config" list and persist the pick to a text file, which sticks for later runs.
 * GetDownLoadURL then resolves the role's package name and host, builds the primary URL and a
 * fallback URL, and resets per-download flags. Exceptions in GetDownLoadURL and SaveConfigFile
 * propagate to the caller. The selection helpers swallow them and return a default value instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using DLLErrorSetup.Common;
using DLLErrorSetup.Models;
using DLLErrorSetup.Until;
namespace DLLErrorSetup.Accounts
{
    public class InstallVersion
    {
        /// <summary>
        /// ruleStr is the chosen role, such as "a"; versionDic holds keys derived from it, such as
        /// "a", "a-name" and "a-host". hostDic and hostRule, when given, override the host.
        /// </summary>
        public static void GetDownLoadURL(Dictionary<string, string> versionDic, string ruleStr, bool isGetDownLoad,
            Dictionary<string, string> hostDic = null, string hostRule = "")
        {
            try
            {
                string allVersion= "";
                foreach (string keyStr in versionDic.Keys)
                {
                    if (!keyStr.Contains("url"))
                    {
                        if (allVersion.Length==0)
                        {
                            allVersion = versionDic[keyStr];
                        }
                        else
                        {
                            allVersion = allVersion + "-"+ versionDic[keyStr];
                        }
                    }
                }
                // Only a rule shorter than two characters looks up its version. If that key is
                // missing, a KeyNotFoundException is rethrown below.
                if (!String.IsNullOrEmpty(ruleStr) && ruleStr.Length<2)
                {
                    SetupInfo.Current.ConfigCurrentVersion = versionDic[ruleStr];
                }
                // For rule "a" the package name comes from "a-name". A missing or empty name
                // returns early and leaves every download field from an earlier call untouched.
                string nameKey = ruleStr + "-name";
                if (!versionDic.ContainsKey(nameKey) || string.IsNullOrEmpty(versionDic[nameKey]))
                {
                    return;
                }
                string fileName = versionDic[nameKey];
                string downloadHostRole;
                // downloadHostRole ends up as hostRule when that is non-blank, otherwise as
                // ruleStr.
                string selectedHost = GetDownloadHost(versionDic, ruleStr, hostDic, hostRule, out downloadHostRole);
                SetupInfo.Current.DownloadCdnRole = downloadHostRole;
                // With no host resolved, SetupInfo.AliyunPackageHost is recorded as the host in
                // use.
                SetupInfo.Current.DownloadCdnHost = string.IsNullOrWhiteSpace(selectedHost)
                    ? SetupInfo.AliyunPackageHost
                    : selectedHost.TrimEnd('/');
                // True whenever the host differs from AliyunPackageHost's, or when either string
                // fails to parse as an absolute URI.
                SetupInfo.Current.IsBunnyDownloadRole = !IsAliyunHost(SetupInfo.Current.DownloadCdnHost);
                // These flags and BunnyHostResult are cleared on every successful resolution, so
                // each new URL starts with fresh download state.
                SetupInfo.Current.HasFallbackToAliyun = false;
                SetupInfo.Current.BunnyFirstDownloadReported = false;
                SetupInfo.Current.BunnyHostResult = "";
                // The fallback is always built on AliyunPackageHost, whatever host was selected.
                SetupInfo.Current.DownLoadFallbackURL = BuildPackageUrl(SetupInfo.AliyunPackageHost, fileName);

                // Without a host, Package_Start_Link is prefixed to the raw name, without the
                // leading-slash trim that BuildPackageUrl applies.
                if (string.IsNullOrWhiteSpace(selectedHost))
                {
                    SetupInfo.Current.DownLoadURL = SetupInfo.Current.Package_Start_Link + fileName;
                }
                else
                {
                    SetupInfo.Current.DownLoadURL = BuildPackageUrl(selectedHost, fileName);
                }
            }
            catch (Exception ex)
            {
                throw;
            }


        }

        /// <summary>
        /// Precedence: a non-blank hostRule found in hostDic wins; otherwise the
        /// "&lt;ruleStr&gt;-host" entry in versionDic is used; otherwise "" is returned. The out
        /// role stays hostRule even when the host falls back to versionDic.
        /// </summary>
        private static string GetDownloadHost(Dictionary<string, string> versionDic, string ruleStr, Dictionary<string, string> hostDic, string hostRule, out string downloadHostRole)
        {
            downloadHostRole = ruleStr;
            if (!string.IsNullOrWhiteSpace(hostRule))
            {
                downloadHostRole = hostRule;
                if (hostDic != null && hostDic.ContainsKey(hostRule))
                {
                    return hostDic[hostRule];
                }
            }

            string hostKey = ruleStr + "-host";
            if (versionDic != null && versionDic.ContainsKey(hostKey))
            {
                return versionDic[hostKey];
            }

            return "";
        }

        /// <summary>
        /// Joins host and file under a package path. For example, host "H/" and file "/f.exe" give
        /// "H/web/package/f.exe", while a host ending in "/package" gets only "/f.exe" appended. A
        /// blank host falls back to Package_Start_Link.
        /// </summary>
        private static string BuildPackageUrl(string host, string fileName)
        {
            string normalizedFileName = (fileName ?? "").TrimStart('/');
            string normalizedHost = (host ?? "").Trim();
            if (string.IsNullOrEmpty(normalizedHost))
            {
                return SetupInfo.Current.Package_Start_Link + normalizedFileName;
            }
            normalizedHost = normalizedHost.TrimEnd('/');
            if (normalizedHost.EndsWith("/web/package", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedHost + "/" + normalizedFileName;
            }
            if (normalizedHost.EndsWith("/package", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedHost + "/" + normalizedFileName;
            }
            return normalizedHost + "/web/package/" + normalizedFileName;
        }

        /// <summary>
        /// Compares only the Host part of each URI, ignoring case, so scheme, port and path
        /// differences still count as a match.
        /// </summary>
        private static bool IsAliyunHost(string host)
        {
            try
            {
                Uri uriResult;
                Uri aliyunUri;
                return Uri.TryCreate(host, UriKind.Absolute, out uriResult)
                    && Uri.TryCreate(SetupInfo.AliyunPackageHost, UriKind.Absolute, out aliyunUri)
                    && string.Equals(uriResult.Host, aliyunUri.Host, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless dict has "config" and that has an "isOpen" key; the isOpen value
        /// itself is never read. Otherwise it reuses or draws the role, writes it to
        /// AccountConfig.locationRolePath, and resolves the URLs.
        /// </summary>
        public static void SaveConfigFile(Dictionary<string, object> dict, bool isGetDownLoad = false)
        {
            try
            {
                string traffic = "a";
                if (dict.ContainsKey("config"))
                {
                    Dictionary<string, object> configDic = dict["config"] as Dictionary<string, object>;

                    if (configDic.ContainsKey("isOpen"))
                    {
                        // A persisted role is reused, so a user keeps the same variant across
                        // runs.
                        if (File.Exists(AccountConfig.locationRolePath))
                        {
                            traffic = File.ReadAllText(AccountConfig.locationRolePath, Encoding.UTF8);
                        }
                        else
                        {

                            // Each entry is expected to be a one-pair object such as {"a": "0.3"},
                            // with the role as key and its weight as value. A non-ArrayList value
                            // throws and is rethrown.
                            ArrayList objvers = (ArrayList)configDic["ab_config"];
                            List<Dictionary<string, string>> editionSet = new List<Dictionary<string, string>>();
                            foreach (var items in objvers)
                            {
                                Dictionary<string, object> item = items as Dictionary<string, object>;
                                Dictionary<string, string> dataDict
                                    = item.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                                editionSet.Add(dataDict);
                            }
                            traffic = configRoleTraffic(editionSet,true);
                        }

                        // Runs on both branches, so an existing role file is rewritten with its
                        // own contents.
                        Utils.TxtFileOverwrite(AccountConfig.locationRolePath, traffic);
                        var versionDitObj = configDic["version"]as Dictionary<string, object>;
                        Dictionary<string, string> versionDit= versionDitObj.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                        Dictionary<string, string> hostDic = GetStringDictionary(configDic, "host");
                        string hostRule = GetHostRule(configDic);
                        GetDownLoadURL(versionDit, traffic, isGetDownLoad, hostDic, hostRule);
                        SetupInfo.Current.ConfigRole = traffic;

                    }


                }

            }
            catch (Exception ex)
            {
                throw;
            }


        }

        /// <summary>
        /// Weighted random pick. Each entry's first pair supplies a role and a weight; weights are
        /// scaled by 100 and rounded to integers. For example, {"a":"0.3"} and {"b":"0.7"} give 30
        /// and 70 out of 100. A draw of 45 passes a's running total of 30 and lands on b, since 100
        /// &gt; 45.
        /// </summary>
        public static string configRoleTraffic(List<Dictionary<string, string>> ab_config,bool isDownLinkRule=false)
        {
            string editionRo = "a";
            try
            {
                if (ab_config != null && ab_config.Count > 0)
                {
                    int allpercentage = 0;
                    foreach (Dictionary<string, string> items in ab_config)
                    {
                        // Unparseable or null weights count as 0. An empty entry makes First
                        // throw, which is swallowed and yields "a".
                        float scoreDit2 = StrToFloat(items.First().Value,isDownLinkRule);
                        float scores = scoreDit2 * 100;
                        int scoresz = (int)Math.Round(scores, 0);
                        allpercentage += scoresz;
                    }
                    // Draws in [0, total). A total of 0 makes Next return 0, no running total
                    // exceeds it, and the result is the default "a". A negative total throws and
                    // also yields "a".
                    int randoms = random.Next(0, allpercentage); 
                    int scoresOne = 0;
                    foreach (Dictionary<string, string> items in ab_config)
                    {
                        float scoreDit2 = StrToFloat(items.First().Value,isDownLinkRule);
                        float scores = scoreDit2 * 100;
                        int scoresz = (int)Math.Round(scores, 0);
                        scoresOne += scoresz;
                        // A strict comparison means an entry whose weight rounds to 0 can never be
                        // picked.
                        if (scoresOne > randoms)
                        {
                            editionRo = items.First().Key;
                            return editionRo;
                        }

                    }
                }

            }
            catch (Exception ex)
            {

            }
            // Returned when the list is null or empty, when no entry is reached, or when an
            // exception occurs.
            return editionRo;
        }
        /// <summary>
        /// Returns null when the key is absent, when its value is not a JSON object, or when a null
        /// value makes ToString throw.
        /// </summary>
        public static Dictionary<string, string> GetStringDictionary(Dictionary<string, object> configDic, string key)
        {
            try
            {
                if (configDic != null && configDic.ContainsKey(key))
                {
                    var objDit = configDic[key] as Dictionary<string, object>;
                    if (objDit != null)
                    {
                        Dictionary<string, string> dataDit = objDit.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                        return dataDit;
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return null;
        }
        /// <summary>
        /// Returns "" when configDic is null or lacks "host_ab_config". Otherwise it reuses the
        /// persisted host role or draws and persists a new one. Any exception is swallowed and
        /// returns the value held at that point.
        /// </summary>
        public static string GetHostRule(Dictionary<string, object> configDic)
        {
            string hostRule = "";
            try
            {
                if (configDic == null || !configDic.ContainsKey("host_ab_config"))
                {
                    return hostRule;
                }

                if (File.Exists(locationHostRolePath))
                {
                    hostRule = File.ReadAllText(locationHostRolePath, Encoding.UTF8);
                }
                else
                {
                    ArrayList objvers = (ArrayList)configDic["host_ab_config"];
                    List<Dictionary<string, string>> editionSet = new List<Dictionary<string, string>>();
                    foreach (var items in objvers)
                    {
                        Dictionary<string, object> item = items as Dictionary<string, object>;
                        Dictionary<string, string> dataDict
                            = item.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                        editionSet.Add(dataDict);
                    }
                    hostRule = configRoleTraffic(editionSet, true);
                    // Persisting the draw keeps the same host role on later runs.
                    Utils.TxtFileOverwrite(locationHostRolePath, hostRule);
                }
            }
            catch (Exception ex)
            {

            }
            return hostRule;
        }
        /// <summary>
        /// One shared instance, so repeated draws in quick succession do not reuse the same
        /// time-based seed.
        /// </summary>
        private static Random random = new Random();
        private const string HostRoleFileName = "host_role.txt";
        /// <summary>
        /// Evaluated during type initialization, and depends on
        /// SetupInfo.Current.Role_OutermostFolder being usable at that moment.
        /// </summary>
        private static string locationHostRolePath = Utils.CreateUserRoleFilePath(HostRoleFileName, SetupInfo.Current.Role_OutermostFolder);
        /// <summary>
        /// Returns 0 for null or unparseable input; isDownLinkRule does not change the result.
        /// </summary>
        public static float StrToFloat(object FloatString, bool isDownLinkRule=false)
        {
            if (FloatString != null)
            {
                // zh-CN uses "." for decimals and "," for grouping, so "0.25" gives 0.25 and
                // "1,000" gives 1000, whatever the machine's culture.
                if (float.TryParse(FloatString.ToString(), NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.GetCultureInfo("zh-CN"), out var result))
                {
                    return result;
                }

                return 0;
            }
            else
                return 0;
        }
    }
}
