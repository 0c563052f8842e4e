/*
 * Builds the dictionaries sent as analytics events. Each event copies a cached block of user, app,
 * device, id, channel and geo data, then adds a session id, the event name, a timestamp and the
 * caller's parameters. GetStandardData builds that block once into the static StandardData. On
 * every call, AddUserKid then refreshes the user ("u") sub-dictionary from
 * SendNetPowerTools.SemDic, small role files on disk and SetupInfo.Current.BunnyHostResult. Values
 * from outside sources pass through ClipStringToShort, which caps them at 500 characters. All
 * state is static, so every caller in the process shares one counter, one session id and one
 * cached block.
 */
using DLLErrorSetup.Accounts;
using DLLErrorSetup.Common;
using DLLErrorSetup.Models;
using DLLErrorSetup.Until;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DLLErrorSetup.Help
{
    class AnalysisData
    {
        /// <summary>
        /// These static initializers run once, when the class is first touched, so every event in a
        /// process run reports the same name, version and channel.
        /// </summary>
        private static string AppName = SetupInfo.Current.PackageName;
        private static string AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// A fresh GUID per process run, so all events from one run can be grouped by "s".
        /// </summary>
        private static string SessionID = Guid.NewGuid().ToString();
        public static string AppChannelName = SetupInfo.Current.Platform.ToString();
        /// <summary>
        /// Counts GetAnalysisData calls in this process; the first event carries "1".
        /// </summary>
        private static int TotalEventCount = 0;
        /// <summary>
        /// Null until the first event; after that it is the single shared block that AddUserKid
        /// keeps mutating.
        /// </summary>
        static Dictionary<string, object> StandardData;
        /// <summary>
        /// Mutates the caller's eventParams. Add throws ArgumentException if "active_tag" or
        /// "totalCount" is already there, so the same dictionary cannot be passed twice. A null
        /// eventParams throws NullReferenceException, after the counter has already been
        /// incremented.
        /// </summary>
        public static Dictionary<string, object> GetAnalysisData(string eventName, Dictionary<string, object> eventParams)
        {
            TotalEventCount++;

            eventParams.Add("active_tag", "yes");
            eventParams.Add("totalCount", TotalEventCount.ToString());
            // The copy keeps "s", "en", "et" and "ep" out of the cached block. The nested
            // dictionaries such as "u" are still the same objects, so later AddUserKid changes
            // also show up in copies returned earlier.
            Dictionary<string, object> data = new Dictionary<string, object>(GetStandardData());

            //s:String 事件会话标识
            data.Add("s", SessionID);
            //en:String 事件名(全小写+下划线格式)
            data.Add("en", eventName);
            //et:long 事件产生时间
            long unixdateTimeData = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds();
            // Local time goes through DateTimeOffset with the local offset, so the result is true
            // Unix seconds (UTC-based) whatever the machine's time zone.
            data.Add("et", unixdateTimeData);
            //ep:Object 事件参数
            data.Add("ep", eventParams);
            return data;
        }
        private static Dictionary<string, object> GetStandardData()
        {
            // Built only on the first call. The "id" value is Base64 of the MAC address followed
            // by AppName, with each char cast to a byte, so chars above 255 lose their high byte;
            // for example "AB" gives bytes 0x41 0x42 and "QUI=".
            if (StandardData == null)
            {
                Dictionary<string, object> data = new Dictionary<string, object>();
                //u:Object 用户信息对象
                data.Add("u", GetUserInfoData());
                //a:Object APP信息对象
                data.Add("a", GetAppInfoData());
                //d:Object 设备信息对象
                data.Add("d", GetDeviceInfoData());
                //id:String 设备编号
                data.Add("id", Convert.ToBase64String((LocalInfoReader.Instance.MACAddress + AppName).Select(v=>(byte)v).ToArray()));
                //c:String 推广渠道
                data.Add("c", AppChannelName);
                //g:Object 地理位置对象

                data.Add("g", GetGeoInfoData());
                StandardData = data;
            }
            // Runs on every call, not only on first build, so SEM values, role files or a host
            // result that appear after the first event still get merged into "u".
            AddUserKid();
            return StandardData;
        }
        /// <summary>
        /// "av" and "vc" both carry the assembly version, "ns" and "fa" both carry the channel, and
        /// "g" is always the string "true". If anything throws, the dictionary is returned with
        /// only the keys added before the failure.
        /// </summary>
        private static Dictionary<string, object> GetAppInfoData()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            try
            {
                //ad:String 应用名称
                dict.Add("ad", AppName);
                //av:String 当前应用的版本编码
                dict.Add("av", AppVersion);
                //vc:String 当前应用内的版本编码
                dict.Add("vc", AppVersion);
                //ns:String 当时下载该应用推广包的渠道
                dict.Add("ns", AppChannelName);
                //fa:String 该应用实际上是哪个推广渠道的下级应用
                dict.Add("fa", AppChannelName);
                //g:boolean 是否为新用户刚下载该应用的首次启动
                dict.Add("g", "true");
                // Lowercase 32-character MD5 hex of AppName, produced by GetMD5WithString.
                dict.Add("sm", GetMD5WithString(AppName));
                return dict;
            }
            catch (Exception ex)
            {
                return dict;
            }
        }
        /// <summary>
        /// If building fails (for example in the fName step), the catch rebuilds the dictionary
        /// without fName. Its second IPAddress read is not guarded, so an exception there
        /// propagates to GetStandardData.
        /// </summary>
        private static Dictionary<string, object> GetUserInfoData()
        {
            try
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("ip", LocalInfoReader.Instance.IPAddress);
                AddOfficialFileNameToUserInfo(dict);
                dict.Add("v", "false");
                return dict;
            }
            catch (Exception ex)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("ip", LocalInfoReader.Instance.IPAddress);
                dict.Add("v", "false");
                return dict;
            }
        }
        /// <summary>
        /// "d", "o" and "w" all carry the MAC address. "fi" and "lu" are both the current time at
        /// the moment the block is built. Because StandardData is cached, that is the time of the
        /// first event in this process run.
        /// </summary>
        private static Dictionary<string, object> GetDeviceInfoData()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            //fi:long 首次启动应用的时间戳
            long unixTimeStamp = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds();
            //d:String IMEI号
            dict.Add("d", LocalInfoReader.Instance.MACAddress);
            //o:String IMSI号
            dict.Add("o", LocalInfoReader.Instance.MACAddress);
            //w:String Mac地址
            dict.Add("w", LocalInfoReader.Instance.MACAddress);
            //c:String 设备类型 desktop、
            dict.Add("c", LocalInfoReader.Instance.Category);
            //os:String 系统名称
            dict.Add("os", LocalInfoReader.Instance.OS);
            //ov:String 系统版本
            dict.Add("ov", LocalInfoReader.Instance.OSVersion);
            //lg:String 语言
            dict.Add("lg", LocalInfoReader.Instance.Language);
            //db:String 设备品牌，如three
            dict.Add("db", LocalInfoReader.Instance.DeviceBrand);
            //dm:String 设备型号，如1V1-CN
            dict.Add("dm", LocalInfoReader.Instance.DeviceModels);
            //pm:int 物理内存
            dict.Add("pm", LocalInfoReader.Instance.PhysicalMemory);
            //sh:String 屏幕高度
            dict.Add("sh", LocalInfoReader.Instance.ScreenHeight);
            //sw:String 屏幕宽度
            dict.Add("sw", LocalInfoReader.Instance.ScreenWidth);
            //s:String Desktop 2,M 
            dict.Add("s", "2");
            //fi:long 应用首次启动时间戳(s) 
            dict.Add("fi", unixTimeStamp);
            //lu:long 应用最近升级时间戳(s) 
            dict.Add("lu", unixTimeStamp);
            // Hardware identifiers read through LocalInfoReader, placed beside the fields above in
            // the "d" object.
            dict.Add("biosUuid", LocalInfoReader.Instance.Uuid);
            dict.Add("cpuId", LocalInfoReader.Instance.CpuId);
            dict.Add("machineGuid", LocalInfoReader.Instance.MachineGUID);
            return dict;
        }
        /// <summary>
        /// Only time zone and country, both read from LocalInfoReader.
        /// </summary>
        private static Dictionary<string, object> GetGeoInfoData()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            //z:String 时区
            dict.Add("z", LocalInfoReader.Instance.TimeZone);
            //c:String 国家
            dict.Add("c", LocalInfoReader.Instance.Country);
            return dict;
        }
        /// <summary>
        /// Enriches the cached "u" dictionary in place. Every exception is swallowed, including the
        /// NullReferenceException thrown when it is called before GetStandardData has built
        /// StandardData.
        /// </summary>
        public static void AddUserKid()
        {
            try
            {
                StandardData.TryGetValue("u", out object uValue);
                var jso = (Dictionary<string, object>)uValue;
                AddOfficialFileNameToUserInfo(jso);

                try
                {
                    string rolePath = AccountConfig.locationRolePath;
                    // A missing or unreadable role file throws into the empty catch, so
                    // package_rule is simply left out.
                    string accountRole = File.ReadAllText(rolePath, System.Text.Encoding.UTF8);
                    if (!string.IsNullOrEmpty(accountRole))
                    {
                        // Add keeps the first value. On later calls the duplicate key throws into
                        // the empty catch, so package_rule is set at most once per process.
                        jso.Add("package_rule", ClipStringToShort(accountRole));
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    string abPath = Utils.CreateUserRoleFilePath("host_ab.txt", SetupInfo.Current.Role_OutermostFolder);
                    string hostAb = File.ReadAllText(abPath, System.Text.Encoding.UTF8);
                    // ContainsKey makes host_ab a one-time value. The trimmed file text compared
                    // to the fixed name ignoring case gives "a" on a match and "b" otherwise; for
                    // example " B " still gives "b".
                    if (!string.IsNullOrEmpty(hostAb) && !jso.ContainsKey("host_ab"))
                    {
                        string abValue = string.Equals(hostAb.Trim(), "aliyun", StringComparison.OrdinalIgnoreCase) ? "a" : "b";
                        jso.Add("host_ab", abValue);
                    }
                }
                catch (Exception ex)
                {
                }

                // This block runs only while "kid" is absent. Once kid is stored, the groupid,
                // planid and other SEM fields below are no longer refreshed.
                if (!jso.ContainsKey("kid"))
                {
                    if (SendNetPowerTools.SemDic != null && SendNetPowerTools.SemDic.Keys.Count > 0)
                    {
                        // TryGetSemValue already compares keys ignoring case, so the first lookup
                        // finds any casing of keywordId.
                        if (TryGetSemValue("keywordId", out var kiOValue) || TryGetSemValue("keywordid", out kiOValue) || TryGetSemValue("KeyWordID", out kiOValue))
                        {
                            var kiValue = ClipStringToShort(kiOValue);
                            jso.Add("kid", kiValue);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("groupid"))
                        {
                            // The indexer overwrites any earlier value. Here SemDic.ContainsKey
                            // uses the dictionary's own comparer, unlike TryGetSemValue.
                            jso["groupid"] = ClipStringToShort(SendNetPowerTools.SemDic["groupid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("planid"))
                        {
                            jso["planid"] = ClipStringToShort(SendNetPowerTools.SemDic["planid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("keywordid"))
                        {
                            jso.Add("keywordid", ClipStringToShort(SendNetPowerTools.SemDic["keywordid"]));
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("y_adid"))
                        {
                            jso["y_adid"] = ClipStringToShort(SendNetPowerTools.SemDic["y_adid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("yclid"))
                        {
                            jso["yclid"] = ClipStringToShort(SendNetPowerTools.SemDic["yclid"]);
                        }
                        if (SendNetPowerTools.SemDic.ContainsKey("fName") && !jso.ContainsKey("fName"))
                        {
                            jso.Add("fName", ClipStringToShort(SendNetPowerTools.SemDic["fName"]));
                        }
                    }
                    StandardData.Remove("u");
                    StandardData.Add("u", jso);
                }

                var isChange = false;
                // BunnyHostResult is set by DownloadPackage after a successful first download.
                // host_fail is then added once and never replaced.
                if (!string.IsNullOrEmpty(SetupInfo.Current.BunnyHostResult) && !jso.ContainsKey("host_fail"))
                {
                    jso.Add("host_fail", ClipStringToShort(SetupInfo.Current.BunnyHostResult));
                    isChange = true;
                }
                if (isChange)
                {
                    StandardData.Remove("u");
                    StandardData.Add("u", jso);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes fName only when the platform is Official and SemDic holds an fName key in any
        /// casing. The value is clipped, whitespace-only results are skipped, and the indexer means
        /// repeated calls overwrite instead of throwing.
        /// </summary>
        private static void AddOfficialFileNameToUserInfo(Dictionary<string, object> data)
        {
            if (SetupInfo.Current.Platform == Models.PublishPlatform.Official &&
                TryGetSemValue("fName", out var fileNameValue))
            {
                var fileName = ClipStringToShort(fileNameValue);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    data["fName"] = fileName;
                }
            }
        }

        /// <summary>
        /// A linear scan with OrdinalIgnoreCase, so the first matching key in enumeration order
        /// wins. It returns false for a null SemDic or an empty key, and can return true with a
        /// null value.
        /// </summary>
        private static bool TryGetSemValue(string key, out object value)
        {
            value = null;
            if (SendNetPowerTools.SemDic == null || string.IsNullOrEmpty(key))
            {
                return false;
            }

            foreach (var entry in SendNetPowerTools.SemDic)
            {
                if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    value = entry.Value;
                    return true;
                }
            }
            return false;
        }

        //MD5加密
        public static string GetMD5WithString(string source)
        {
            // Each byte is written as lowercase hex padded to two digits (0x0a becomes "0a"), so
            // 16 bytes give exactly 32 chars and the later PadLeft changes nothing. A null source
            // throws from GetBytes.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] data = Encoding.UTF8.GetBytes(source);
            byte[] md5Data = md5.ComputeHash(data, 0, data.Length);
            md5.Clear();

            string destString = string.Empty;
            for (int i = 0; i < md5Data.Length; i++)
            {
                destString += Convert.ToString(md5Data[i], 16).PadLeft(2, '0');
            }

            destString = destString.PadLeft(32, '0');
            return destString;
        }

        /// <summary>
        /// Joins the dot-separated parts with '-' and appends the channel. For example, "1.2.3"
        /// with channel "X" gives "1-2-3-X.vid". Leading empty parts vanish, because an empty
        /// result is replaced by the next item. A null versionCode throws inside the try and yields
        /// "source.vid".
        /// </summary>
        public static string ChangeChannelVersionCode(string versionCode)
        {
            try
            {
               string resultString = "";
                List<string> versionArray = new List<string>(versionCode.Split('.'));
                foreach (var item in versionArray)
                {
                    if (string.IsNullOrEmpty(resultString))
                    {
                        resultString = item;
                    }
                    else
                    {
                        resultString = resultString + "-" + item;
                    }
                }
                resultString = resultString + "-" + AppChannelName;
                return resultString + ".vid";
            }
            catch (Exception ex)
            {
                return "source.vid";
            }
        }
        /// <summary>
        /// Uses the value's ToString(). Null or empty gives "", and text longer than 500 chars is
        /// cut to its first 500.
        /// </summary>
        public static string ClipStringToShort(object msg)
        {
            try
            {
                string msgString = msg?.ToString();
                if (!string.IsNullOrEmpty(msgString))
                {
                    return msgString.Length > 500 ? msgString.Substring(0, 500) : msgString;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                return "";
            }
        }
    }
}
