using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DLLErrorSetup.Help
{
    public class DowloadHelp
    {
        private static async Task<string> GetDowloadJson( string exeName)
        {
            string baseUrl = "https://sem.example/";
            string endpoint = "pull/record/getDownloadUrl";
            
            var parameters = new
            {
                channel = exeName,
            };
            ApiHelper apiHelper = new ApiHelper(baseUrl);
            string apiResponse = await apiHelper.GetApiResponseAsync(endpoint, parameters);

            return apiResponse;
        }
        public static DownloaDataModel  GetDowloadData(string packageName)
        {            
           return Task.Run(async () =>
            {
                string json = await GetDowloadJson(packageName);
                var jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                return jsonSerializer.Deserialize<Help.DownloaDataModel>(json);
            }
            ).Result;
        }
    }

    public class  DownloaDataModel
    {
        public bool Succ { get; set; }
        public int StatusCode { get; set; }
        public string Msg { get; set; }
        public string Data { get; set; }
        public long  Time { get; set; }
    }
}
