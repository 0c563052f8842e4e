/*
 * Network client for ad-campaign lookups and conversion reporting. GetSEMInfo and
 * GetSEMInfoYandexAds GET a record by file name and return its "data" object, retrying themselves
 * on unusable replies. SendEventToBaidu picks a route by SetupInfo.Current.Platform: an MD5-signed
 * request through SendMsgToQH, or a token-carrying JSON POST. Log events go out as GZip-compressed
 * multipart bodies. Credentials live on SetupInfo.Current, and SetTokenOrSign selects them by
 * matching config_dic keys against the "orginUrl" value in SendNetPowerTools.SemDic, so SemDic
 * must be loaded first. The hand-written ToJson serializer builds every outgoing body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Web;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO.Compression;
using System.Security.Cryptography;
using DLLErrorSetup.Help;
using DLLErrorSetup.Common;
namespace DLLErrorSetup.Models
{
    class PostClient
    {
        private static string BingApi = "https://bing-ads.tracking.example/api/convertion";
        private static string QHApi = "https://convert.dop.360.cn/uploadWebConvert";
        /// <summary>
        /// Cached token, empty until SendEventToBaidu or configPostProperty copies config_token
        /// into it. SendEventToBaidu then reuses it for every later call without rechecking the
        /// config.
        /// </summary>
        private static string token = "";
        private static string baiduAPI = "https://ocpc.baidu.com/ocpcapi/api/uploadConvertData";
        private const string url = "https://warehouse.tracking.example/api";
        private const string api = "/log/gzip/receive";
        private static string lantanexAPI = "https://sem.tracking.example/pull/record/getDownloadLog?fileName=";
        private static string semAPI = "https://sem.ads-data.example/pull/record/getDownloadLog?fileName=";
        private static string WMAPI = "https://warehouse.tracking.example/api/log/gzip/receive";
        /// <summary>
        /// Computed once per process from the current clock ticks in hex, and shared by every
        /// multipart request.
        /// </summary>
        private static string boundary = "----CustomBoundary" + DateTime.Now.Ticks.ToString("x");

        private static Dictionary<string, object> userAngle;

        public static Dictionary<string, object> UserAngle
        {
            get { return PostClient.userAngle; }
            set { PostClient.userAngle = value; }
        }
        /// <summary>
        /// 获取SEM参数
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, object> GetSEMInfo(string appName, int KeyConnectNum)
        {
            // Returns the "data" object only when the reply parses to a dictionary whose "code"
            // deserializes as an int equal to 200 and whose "data" is itself a dictionary. Every
            // other outcome is logged through TrackKidDownFail and returns null.
            try
            {
                string url = lantanexAPI + appName;
                string str = HTTPGetNormal(url);
                //序列化
                System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Text that is not JSON makes DeserializeObject throw, and JSON that is not an
                // object, such as an array, makes this cast throw. Both go to the outer catch and
                // return null without a retry.
                Dictionary<string, object> newDic = (Dictionary<string, object>)json.DeserializeObject(str);//params有值代表json数据
                int code = 0;
                if (newDic != null && newDic.ContainsKey("code") && newDic["code"] is int)
                {
                    code = (int)newDic["code"];
                    if (code == 200 && newDic.ContainsKey("data"))
                    {
                        var paramsObj = newDic["data"];
                        Dictionary<string, object> dic = paramsObj as Dictionary<string, object>;
                        if (dic != null)
                        {
                            return dic;
                        }
                        else
                        {
                            // The indexer throws when "message" is absent. The outer catch then
                            // logs the exception and returns null.
                            string message = newDic["message"] as string;
                            if (!string.IsNullOrEmpty(message))
                            {
                                SendNetPowerTools.TrackKidDownFail("返回数据中不包含data" + message);
                            }
                            else {
                                SendNetPowerTools.TrackKidDownFail("返回数据中不包含data" );
                            }
                        }
                    }
                }
                else
                {
                    try {
                        if (!string.IsNullOrEmpty(str))
                        {
                            SendNetPowerTools.TrackKidDownFail(str);
                        }
                        else {
                            SendNetPowerTools.TrackKidDownFail("返回数据是null");
                        }
                        // Retries happen only when "code" is missing or not an int; a non-200 int
                        // code returns null at once. Starting from 3, requests are made at 3 and 4
                        // and recursion stops at 5, so two requests in all. Starting from 0, there
                        // would be five.
                        KeyConnectNum++;
                        if (KeyConnectNum < 5)
                        {
                            return GetSEMInfo(appName, KeyConnectNum);
                        }
                    }catch(Exception e){
                        SendNetPowerTools.TrackKidDownFail(e.Message);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                SendNetPowerTools.TrackKidDownFail("keyID请求异常" + e.Message);
                return null;
            }
        }


        /// <summary>
        /// 获取yandexsem参数
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, object> GetSEMInfoYandexAds(string appName, int KeyConnectNum)
        {
            // Same parsing, logging and retry rules as GetSEMInfo, but the request goes to semAPI
            // instead of lantanexAPI.
            try
            {
                string url = semAPI + appName;
                string str = HTTPGetNormal(url);
                //序列化
                System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();
                Dictionary<string, object> newDic = (Dictionary<string, object>)json.DeserializeObject(str);//params有值代表json数据
                int code = 0;
                if (newDic != null && newDic.ContainsKey("code") && newDic["code"] is int)
                {
                    code = (int)newDic["code"];
                    if (code == 200 && newDic.ContainsKey("data"))
                    {
                        var paramsObj = newDic["data"];
                        Dictionary<string, object> dic = paramsObj as Dictionary<string, object>;
                        if (dic != null)
                        {
                            return dic;
                        }
                        else
                        {
                            string message = newDic["message"] as string;
                            if (!string.IsNullOrEmpty(message))
                            {
                                SendNetPowerTools.TrackKidDownFail("返回数据中不包含data" + message);
                            }
                            else {
                                SendNetPowerTools.TrackKidDownFail("返回数据中不包含data");
                            }
                        }
                    }
                }
                else
                {
                    try {
                        if (!string.IsNullOrEmpty(str))
                        {
                            SendNetPowerTools.TrackKidDownFail(str);
                        }
                        else {
                            SendNetPowerTools.TrackKidDownFail("返回数据是null");
                        }
                        KeyConnectNum++;
                        if (KeyConnectNum < 5)
                        {
                            return GetSEMInfoYandexAds(appName, KeyConnectNum);
                        }
                    }catch(Exception e){
                        SendNetPowerTools.TrackKidDownFail(e.Message);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                SendNetPowerTools.TrackKidDownFail("keyID请求异常" + e.Message);
                return null;
            }
        }

        //数据回传百度 
        public static string SendEventToBaidu(string url, BDConvertType type)
        {
            // The platform is compared by its enum member name, so renaming the QH360SEM member
            // would silently switch every call to the token route.
            var platformType = SetupInfo.Current.Platform.ToString();

            if (platformType.Equals("QH360SEM"))
            {
                try
                {
                    // Only Install and ValidUser map to QH events; other types send nothing and
                    // still return an empty string. If SemDic is null, the exception is caught and
                    // its text returned.
                    if (SendNetPowerTools.SemDic.ContainsKey("qhclickid"))
                    {
                        if (type == BDConvertType.Install)
                        {
                            // HttpQHRequest rethrows its errors, so a failed send reaches the
                            // catch below and comes back as exception text, not as an empty
                            // string.
                            SendMsgToQH(SendNetPowerTools.SemDic["qhclickid"] as string, "COUSTOMIZE");
                        }
                        else if (type == BDConvertType.ValidUser)
                        {
                            SendMsgToQH(SendNetPowerTools.SemDic["qhclickid"] as string, "ADVISORY_BUTTON");
                        }
                    }
                    return "";
                }
                catch (Exception e)
                {
                    return e.ToString();
                }
            }
            else
            {
                try
                {
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict.Add("logidUrl", url);
                    dict.Add("newType", (int)type);
                    Dictionary<string, object> paramsDict = new Dictionary<string, object>();
                    // SetTokenOrSign runs only when config_token is already set, and it may
                    // replace config_token with a match for "orginUrl". If config_token is empty,
                    // token stays empty, is sent as such, and is checked again on the next call.
                    if (string.IsNullOrEmpty(token))
                    {
                        if(!string.IsNullOrEmpty(SetupInfo.Current.config_token)){
                            SetTokenOrSign();
                        }
                        token = SetupInfo.Current.config_token;
                    }
                    paramsDict.Add("token", token);
                    paramsDict.Add("conversionTypes", new List<object>() { dict });
                    // The body is {"token": ..., "conversionTypes": [{"logidUrl": url, "newType":
                    // n}]}, where n is the integer value of the enum. The server's reply text is
                    // returned as it is, including error bodies.
                    string result = HTTPPostNormal(baiduAPI, ToJson(paramsDict));
                    return result;
                }
                catch (Exception e)
                {
                    return e.ToString();
                }
            }
        }

        //数据回传万盟 
        public static async Task<string> SendEventToWM(Dictionary<string, object> data)
        {
            // Failures are returned as exception text, so callers must tell a server reply from an
            // error string by its content.
            try
            {
                // 将参数拼接转换成json格式，使用GZip压缩后，使用multipart/form-data形式发送至WM服务器
                var result = await HttpPostMultipartFormData(WMAPI,ToJson(data),"body");
                return result;
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }


        /// <summary>
        /// 发送debug使用情况
        /// </summary>
        /// <returns></returns>
        public static async Task<string> SendCalrefenClineDown(string statue,string jalsatiaMsg)
        {
            try
            {
                Dictionary<string, object> paramsDic = new Dictionary<string, object>();
                paramsDic.Add("statue", statue);
                paramsDic.Add("JalsatiaMsg", jalsatiaMsg);
                // The result of GetAnalysisData must be a string, dictionary or List<object> for
                // ToJson to emit JSON. Any other type is sent as its ToString text.
                var data = AnalysisData.GetAnalysisData("CalrefenClineDown",paramsDic);
                var result = await HttpPostMultipartFormData(WMAPI, ToJson(data), "body");
                return result;
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }



        //Http异步发送（MMultipart/form-data）
        public static async Task<string> HttpPostMultipartFormData(string url, string json, string fileName)
        {
            // A caught WebException leaves the result as "". HttpClient failures normally raise
            // other exception types, which propagate to the callers, and they return the exception
            // text.
            string servResp = "";
            try
            {
                using (var content = new MultipartFormDataContent(boundary))
                {
                    // GZipCompressString returns null for an empty json string, and
                    // ByteArrayContent rejects null with an ArgumentNullException, which
                    // propagates.
                    var byteArray = new ByteArrayContent(GZipCompressString(json));;
                    // The part name and the file name are both set to fileName; the callers pass
                    // "body".
                    content.Add(byteArray, fileName, fileName);

                    var handler = new HttpClientHandler();
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    // Turns off "Expect: 100-continue", so the compressed body is sent at once
                    // without waiting for an interim reply.
                    request.Headers.ExpectContinue = false;
                    request.Content = content;
                    // A new handler and client are created for each call and disposed when the
                    // using ends. The response body is read whatever the status code is.
                    using (var httpClient = new System.Net.Http.HttpClient(handler))
                    using (HttpResponseMessage response = await httpClient.SendAsync(request))
                    {
                        servResp = await response.Content.ReadAsStringAsync();
                    }

                }

            }
            catch (WebException) //例外处理
            {
 
            }
            return servResp;
        }





        /// <summary>
        /// Sends the UTF-8 JSON with an exact Content-Length. For an HTTP error status that carries
        /// a response, the error body is returned instead of thrown. Failures with no response,
        /// such as DNS or connection errors, propagate.
        /// </summary>
        private static string HTTPPostNormal(string url, string jsonStr)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "POST";
            byte[] postData = System.Text.Encoding.UTF8.GetBytes(jsonStr);
            request.ContentType = "application/json";
            request.ContentLength = postData.Length;
            // The request stream must be closed before GetResponse, or the body is not finished
            // and the call does not complete.
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(postData, 0, postData.Length);
            requestStream.Close();
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string backstr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8"))
                        .ReadToEnd();
                    return backstr;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                HttpWebResponse webResponse = (HttpWebResponse)ex.Response;
                string backstr = new StreamReader(webResponse.GetResponseStream(), Encoding.GetEncoding("utf-8"))
                    .ReadToEnd();
                return backstr;
            }
        }


        /// <summary>
        /// Error statuses that have a response return their body just like HTTPPostNormal. Failures
        /// with no response propagate to the caller's catch.
        /// </summary>
        private static string HTTPGetNormal(string url)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "Get";
                httpWebRequest.ContentType = "application/json";
                var webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Stream webStream = webResponse.GetResponseStream();
                if (webStream == null)
                {
                    // This plain-text message is not JSON, so the SEM lookups fail to parse it and
                    // return null through their outer catch.
                    return "网络错误(Network error)：" + new ArgumentNullException("webStream");
                }
                StreamReader responseReader = new StreamReader(webStream, System.Text.Encoding.UTF8);
                string resultStr = responseReader.ReadToEnd();
                webResponse.Close();
                responseReader.Close();
                return resultStr;
            }
            catch (WebException ex) when (ex.Response != null)
            {
                HttpWebResponse webResponse = (HttpWebResponse)ex.Response;
                string backstr = new StreamReader(webResponse.GetResponseStream(), Encoding.GetEncoding("utf-8"))
                    .ReadToEnd();
                return backstr;
            }
        }


        //Data  转换为JSON格式
        private static string ToJson(object obj)
        {
            // Strings are quoted and escaped by JsonConvert.ToString. Dictionaries and
            // List<object> recurse, and null and bool become JSON literals. Everything else is
            // emitted by ToString, so the int 3 becomes 3, while arrays or typed lists come out as
            // their ToString text.
            string str = "";
            string asString = obj as string;
            if (asString != null)
            {
                str += Newtonsoft.Json.JsonConvert.ToString(asString);
            }
            else
            {
                var dictionary = obj as Dictionary<string, object>;
                if (dictionary != null)
                {
                    str = DictionaryToJson(dictionary);
                }
                else
                {
                    List<object> objects = obj as List<object>;
                    if (objects != null)
                    {
                        str = ListToJson(objects);
                    }
                    else if (obj == null)
                    {
                        str = "null";
                    }
                    else if (obj is bool)
                    {
                        str = (bool)obj ? "true" : "false";
                    }
                    else
                    {
                        str = obj.ToString();
                    }
                }
            }
            return str;
        }

        private static string DictionaryToJson(Dictionary<string, object> dict)
        {
            // Keys are placed between quotes without escaping, and each value goes through ToJson.
            // For example, {a=1, b="x"} becomes {"a": 1,"b": "x"}.
            var entries = from d in dict
                          select string.Format("\"{0}\": {1}", d.Key, string.Join(",", new string[]
                          {
                              ToJson(d.Value)
                          }));
            return "{" + string.Join(",", entries) + "}";
        }

        private static string ListToJson(List<object> list)
        {
            var entries = from d in list
                          select PostClient.ToJson(d);
            // Elements are serialized in order, so a list holding 1 and "x" becomes [1,"x"].
            return "[" + string.Join(",", entries) + "]";
        }

        //字符串转UTF8后GZip压缩
        public static byte[] GZipCompressString(string rawString)
        {
            // Null or empty input returns null, not an empty GZip stream.
            if (string.IsNullOrEmpty(rawString) || rawString.Length == 0)
            {
                return null;
            }
            else
            {
                byte[] rawData = System.Text.Encoding.UTF8.GetBytes(rawString);
                return Compress(rawData);
            }
        }

        //GZip压缩
        public static byte[] Compress(byte[] rawData)
        {
            // The GZipStream must be closed before ToArray, because closing writes the final block
            // and trailer. The leaveOpen flag keeps ms open after that.
            MemoryStream ms = new MemoryStream();
            GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Compress, true);
            compressedzipStream.Write(rawData, 0, rawData.Length);
            compressedzipStream.Close();
            return ms.ToArray();
        }


        //360的数据回传
        public static void SendMsgToQH(string qhclickid,string eventName)
        {
            // Builds {"data": {"data_industry": "ocpc_ps_convert", "data_detail": {"qhclickid":
            // id, "event": name}}} for HttpQHRequest.
            Dictionary<string, object> paramsDict = new Dictionary<string, object>();
            paramsDict.Add("data_industry", "ocpc_ps_convert");
            Dictionary<string, object> dataDict = new Dictionary<string, object>();
            dataDict.Add("qhclickid", qhclickid);
            dataDict.Add("event", eventName);
            paramsDict.Add("data_detail", dataDict);
            Dictionary<string, object> finalDict = new Dictionary<string, object>();
            finalDict.Add("data", paramsDict);
            HttpQHRequest(finalDict);
        }


        /// <summary>
        /// App-Sign is the MD5 hex of the secret followed by the exact JSON text, and those same
        /// bytes are sent as the body, so the signature matches only if the serialized text is not
        /// changed in between. App-Key and the secret fall back to "" when they are unset. All
        /// errors are rethrown.
        /// </summary>
        public static void HttpQHRequest(Dictionary<string, object> dict)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(QHApi);
                request.Method = "POST";
                request.ContentType = "application/json;charset=utf-8";
                string sign = "";
                if (!string.IsNullOrEmpty(SetupInfo.Current.config_sign))
                {
                    sign = SetupInfo.Current.config_sign;
                }
                string secret = "";
                if (!string.IsNullOrEmpty(SetupInfo.Current.config_secret))
                {
                    secret = SetupInfo.Current.config_secret;
                }
                var httpStr = PostClient.ToJson(dict);
                string source = secret + httpStr;
                string md5Str = PostClient.GetMD5WithString(source);
                request.Headers["App-Key"] = sign;
                request.Headers["App-Sign"] = md5Str;
                byte[] postData = Encoding.UTF8.GetBytes(httpStr);
                request.ContentType = "application/json";
                request.ContentLength = postData.Length;
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(postData, 0, postData.Length);
                requestStream.Close();
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string backstr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8"))
                        .ReadToEnd();
                    Console.WriteLine(backstr);
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }
        /// <summary>
        /// Each byte becomes two lowercase hex digits, for example 0x0a becomes "0a". A 16-byte MD5
        /// therefore gives 32 characters, and the final PadLeft leaves it unchanged.
        /// </summary>
        public static string GetMD5WithString(string source)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            byte[] data = Encoding.UTF8.GetBytes(source);
            byte[] md5Data = md5Hasher.ComputeHash(data, 0, data.Length);
            md5Hasher.Clear();
            string str = string.Empty;
            for (int i = 0; i < md5Data.Length; i++)
            {
                str += Convert.ToString(md5Data[i], 16).PadLeft(2, '0');
            }
            str = str.PadLeft(32, '0');
            return str; 
        }

        //将程序中的token和sign存到本地
        public static void configPostProperty()
        {
            // On QH360SEM this writes {"sign": ..., "secret": ...} to QH360.vid. On other
            // platforms, and only when config_token is set, it caches the token in memory and
            // writes it to token.vid. Errors, including a failed write to an empty path from
            // GetSaveConfigFilePath, are ignored.
            try
            {
                var platformType = SetupInfo.Current.Platform.ToString();
                if (platformType.Equals("QH360SEM")) {
                    string dataPath = GetSaveConfigFilePath("QH360");
                    Dictionary<string, object> dict = new Dictionary<string, object>();
                    dict.Add("sign",SetupInfo.Current.config_sign);
                    dict.Add("secret",SetupInfo.Current.config_secret);
                    string str = PostClient.ToJson(dict);
                    System.IO.File.WriteAllText(dataPath, str,Encoding.UTF8);
                }
                else
                {
                    if (!string.IsNullOrEmpty(SetupInfo.Current.config_token))
                    {
                        token = SetupInfo.Current.config_token;
                        string dataPath = GetSaveConfigFilePath("token");
                        System.IO.File.WriteAllText(dataPath, token, Encoding.UTF8);
                    }
                }
            }
            catch (Exception e) { }
        }

        //获取存储配置的文件地址

        public static string GetSaveConfigFilePath(string fileName){
            // Uses the same account folder as the advertisement cache, so "token" resolves to
            // token.vid inside it. Returns "" when the folder cannot be resolved or created.
            try
            {
                var ApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string filePath = Path.Combine(ApplicationData, SetupInfo.Current.AccountFolder);
                if (!System.IO.Directory.Exists(filePath))
                {
                    System.IO.Directory.CreateDirectory(filePath);
                }
                filePath = System.IO.Path.Combine(filePath, fileName + ".vid");
                return filePath; 
            }
            catch (Exception e) {
                return "";
            }
        }

        //根据配置文件确定Token或Sign
        public static void SetTokenOrSign()
        {
            // Every config key contained in "orginUrl" is applied in turn, so with several matches
            // the last one enumerated wins. For example, a key "abc" matches any orginUrl that
            // contains "abc". A missing section, a missing "orginUrl" in the QH branch, or a value
            // of the wrong shape throws, and the exception is swallowed, keeping any assignments
            // already made.
            try
            {
                var platformType = SetupInfo.Current.Platform.ToString();
                if (platformType.Equals("QH360SEM"))
                {
                    if (SetupInfo.Current.config_dic != null && SendNetPowerTools.SemDic != null)
                    {
                        Dictionary<string, object> dict = SetupInfo.Current.config_dic["QH360Config"] as Dictionary<string, object>;
                        string url = SendNetPowerTools.SemDic["orginUrl"] as string;
                        foreach (string key in dict.Keys)
                        {
                            if (url.Contains(key))
                            {
                                Dictionary<string, object> dicValue = dict[key] as Dictionary<string, object>;
                                SetupInfo.Current.config_sign = dicValue["sign"] as string;
                                SetupInfo.Current.config_secret = dicValue["secret"] as string;
                            }
                        }
                    }
                }
                else
                {
                    if (SetupInfo.Current.config_dic != null && SendNetPowerTools.SemDic != null)
                    {
                        Dictionary<string, object> dict = SetupInfo.Current.config_dic["BDConfig"] as Dictionary<string, object>;
                        if (SendNetPowerTools.SemDic.ContainsKey("orginUrl"))
                        {
                            string url = SendNetPowerTools.SemDic["orginUrl"] as string;
                            foreach (string key in dict.Keys)
                            {
                                if (url.Contains(key))
                                {
                                    SetupInfo.Current.config_token = dict[key] as string;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) { }
        }
        
    }
}
