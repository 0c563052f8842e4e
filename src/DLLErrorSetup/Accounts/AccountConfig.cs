/*
 * Downloads two JSON configuration files, saves each to its local path from SetupInfo.Current, and
 * parses them with JavaScriptSerializer into Dictionary<string, object>. The account configuration
 * comes from SetupInfo.Current.url. Once parsed, it is stored in SetupInfo.Current.config_dic
 * before PostClient.SetTokenOrSign runs, and the instance route then fires SureDelegate. The role
 * file comes from SetupInfo.Current.GrayUrl and goes to InstallVersion, which picks or reloads a
 * persisted role and fills the download URL fields on SetupInfo.Current. Every method that returns
 * bool reports any exception as false rather than throwing.
 */
using DLLErrorSetup.Help;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using DLLErrorSetup.Common;
using DLLErrorSetup.Until;
using DLLErrorSetup.Models;
using System.Linq;
using FileStream = System.IO.FileStream;
using Timer = System.Threading.Timer;

namespace DLLErrorSetup.Accounts
{
    public class AccountConfig
    {
        /// <summary>
        /// Fired only by downLoadOver, after config_dic is stored and SetTokenOrSign has run. A
        /// null value means no callback. The static CompleteDownConfigFile never fires it.
        /// </summary>
        public AccountConfigDelegate SureDelegate { get; set; }
        public delegate void AccountConfigDelegate();

        public bool DownLoadAccountConfig()
        {
            return DownloadFile(SetupInfo.Current.url, SetupInfo.Current.AccountLocationPath);
        }

        public bool DownloadFile(string url, string locationPath)
        {
            try
            {
                // HttpWebRequest.GetResponse throws WebException for error status codes and
                // unreachable hosts, so those failures reach the catch and return false.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (Stream st = httpWebResponse.GetResponseStream())
                using (Stream so = new FileStream(locationPath, FileMode.Create))
                {
                    // Copies in 2 KB chunks until Read returns 0. FileMode.Create truncates any
                    // earlier copy at the target path first.
                    byte[] by = new byte[1024*2];
                    int osize = st.Read(by, 0, by.Length);
                    while (osize > 0)
                    {
                        so.Write(by, 0, osize);
                        osize = st.Read(by, 0, by.Length);
                    }
                }
                // downLoadOver always parses the file at SetupInfo.Current.AccountLocationPath,
                // not locationPath. So for any other path, the result reflects whatever file sits
                // at the account path.
                return downLoadOver();
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool downLoadOver()
        {
            try
            {
                // A missing file returns false without touching config_dic or firing the callback.
                if (File.Exists(SetupInfo.Current.AccountLocationPath))
                {
                    string myJsonStr = File.ReadAllText(SetupInfo.Current.AccountLocationPath,Encoding.UTF8);
                    Dictionary<string, object> dits = JsonToDictionary(myJsonStr);
                    SetupInfo.Current.config_dic = dits;
                    PostClient.SetTokenOrSign();
                    // An exception thrown by a subscriber is caught below and turns a successful
                    // load into false.
                    SureDelegate?.Invoke();
                    return true;
                }
                else
                {
                    return false;
                }


            }
            catch (Exception error)
            {
                return false;
            }
        }

        public Dictionary<string, object> JsonToDictionary(string jsonData)
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            try
            {
                // JavaScriptSerializer maps nested JSON objects to Dictionary<string, object> and
                // JSON arrays to ArrayList. The casts in DownLoadAppConfig and InstallVersion
                // depend on this.
                return jss.Deserialize<Dictionary<string, object>>(jsonData);
            }
            catch (Exception ex)
            {
                // Wraps the failure in a plain Exception that carries only the message, so callers
                // see neither the original exception type nor its stack.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Static initializers run in textual order, so this must stay above locationRolePath. A
        /// null GrayRoleFileName becomes "".
        /// </summary>
        public static string SaveRoleFileName = SetupInfo.Current.GrayRoleFileName??"";
        /// <summary>
        /// Computed once, when the type is first used; building it also creates the role folder
        /// under the application data directory. An empty file name makes this "", which
        /// File.Exists reports as absent.
        /// </summary>
        public static string locationRolePath = Utils.CreateUserRoleFilePath(SaveRoleFileName, SetupInfo.Current.Role_OutermostFolder);
        /// <summary>
        /// Loads the role configuration and sets the download URLs, returning false on any
        /// exception. A local copy at GrayRoleLocationPath is reused whenever it exists, so GrayUrl
        /// is fetched only when that file is absent.
        /// </summary>
        public static bool DownLoadAppConfig(bool isGetDownLoad=false)
        {
            try
            {
                if (File.Exists(SetupInfo.Current.GrayRoleLocationPath))
                {
                    string myJsonStr = File.ReadAllText(SetupInfo.Current.GrayRoleLocationPath, Encoding.UTF8);
                    JavaScriptSerializer jss = new JavaScriptSerializer();
                    Dictionary<string, object> dits = jss.Deserialize<Dictionary<string, object>>(myJsonStr);
                    
                    // Without a persisted role, SaveConfigFile chooses one by weighted draw,
                    // persists it, and computes the URLs.
                    if (!File.Exists(locationRolePath))
                    {
                        InstallVersion.SaveConfigFile(dits, isGetDownLoad);
                    }
                    else
                    {
                        // With a persisted role, its text is reused as is, so the same role
                        // survives restarts. This branch skips SaveConfigFile's isOpen check.
                        string traffic = File.ReadAllText(locationRolePath, Encoding.UTF8);
                        // A missing "config" or "version" key, or a null version value, throws
                        // here and ends in false.
                        Dictionary<string, object> config = dits["config"] as Dictionary<string, object>;
                        var versionDitObj = config["version"]as Dictionary<string, object>;
                        Dictionary<string, string> versionDit= versionDitObj.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                        Dictionary<string, string> hostDic = InstallVersion.GetStringDictionary(config, "host");
                        string hostRule = InstallVersion.GetHostRule(config);
                        InstallVersion.GetDownLoadURL(versionDit, traffic, isGetDownLoad, hostDic, hostRule);
                        // Set only after GetDownLoadURL succeeds, so a throw there leaves
                        // ConfigRole unchanged.
                        SetupInfo.Current.ConfigRole = traffic;
                    }
                }
                else
                {
                    // Reached only when no local role file exists; the freshly downloaded copy is
                    // then parsed exactly like a local one.
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.GrayUrl);
                    HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (Stream st = httpWebResponse.GetResponseStream())
                    using (Stream so = new FileStream(SetupInfo.Current.GrayRoleLocationPath, FileMode.Create))
                    {
                        byte[] by = new byte[1024*2];
                        int osize = st.Read(by, 0, by.Length);
                        while (osize > 0)
                        {
                            so.Write(by, 0, osize);
                            osize = st.Read(by, 0, by.Length);
                        }
                    }
                    if (File.Exists(SetupInfo.Current.GrayRoleLocationPath))
                    {
                        string myJsonStr = File.ReadAllText(SetupInfo.Current.GrayRoleLocationPath, Encoding.UTF8);
                        JavaScriptSerializer jss = new JavaScriptSerializer();
                        Dictionary<string, object> dits = jss.Deserialize<Dictionary<string, object>>(myJsonStr);
                        InstallVersion.SaveConfigFile(dits, isGetDownLoad);

                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Same fetch-and-parse as DownLoadAccountConfig plus downLoadOver, except that it is
        /// static and never fires SureDelegate.
        /// </summary>
        public static bool CompleteDownConfigFile()
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(SetupInfo.Current.url);
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (Stream st = httpWebResponse.GetResponseStream())
                using (Stream so = new FileStream(SetupInfo.Current.AccountLocationPath, FileMode.Create))
                {
                    byte[] by = new byte[1024*2];
                    int osize = st.Read(by, 0, by.Length);
                    while (osize > 0)
                    {
                        so.Write(by, 0, osize);
                        osize = st.Read(by, 0, by.Length);
                    }
                }
                if (File.Exists(SetupInfo.Current.AccountLocationPath))
                {
                    string myJsonStr = File.ReadAllText(SetupInfo.Current.AccountLocationPath, Encoding.UTF8);
                    JavaScriptSerializer jss = new JavaScriptSerializer();
                    Dictionary<string, object> dits = jss.Deserialize<Dictionary<string, object>>(myJsonStr);
                    // config_dic is stored before SetTokenOrSign is called, matching the order in
                    // downLoadOver.
                    SetupInfo.Current.config_dic = dits;

                    PostClient.SetTokenOrSign();
                    return true;

                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
