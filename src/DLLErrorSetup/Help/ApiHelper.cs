/*
 * Sends GET requests to one base URL, turning the public properties of an arbitrary object
 * (typically anonymous) into a query string. GetApiResponseAsync makes a single attempt and
 * returns the body on a success status. RetryHttpGetAsync repeats it a fixed number of times with
 * a pause between failures.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace DLLErrorSetup.Help
{
    public class ApiHelper
    {
        /// <summary>
        /// One HttpClient per ApiHelper instance, created in the constructor and never disposed
        /// here.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ApiHelper(string baseUrl)
        {
            _httpClient = new HttpClient();
            _baseUrl = baseUrl;
        }

        public async Task<string> GetApiResponseAsync(string endpoint, object parameters)
        {
            string requestUrl = BuildRequestUrl(endpoint, parameters);

            try
            {
                using (var response = await _httpClient.GetAsync(requestUrl))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        return content;
                    }
                    else
                    {
                        // Thrown inside the try, so the catch below wraps it again: callers see
                        // the "HTTP请求异常" prefix with this exception as InnerException.
                        throw new HttpRequestException($"请求失败: {response.StatusCode}");
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is rewrapped. Timeouts surface as
                // TaskCanceledException and pass straight through, so RetryHttpGetAsync does not
                // retry them.
                throw new HttpRequestException("HTTP请求异常: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// retryCount is the total number of attempts, not extra ones. With 3, up to three requests
        /// run and each failure, including the last, is followed by a 2 s wait before the final
        /// throw. A retryCount of 0 or less sends nothing and throws with a null inner exception.
        /// </summary>
        public async Task<string> RetryHttpGetAsync(string endpoint, object parameters, int retryCount)
        {
            int currentRetry = 0;
            HttpRequestException lastError = null;

            while (currentRetry < retryCount)
            {
                try
                {
                    return await GetApiResponseAsync(endpoint, parameters);
                }
                catch (HttpRequestException ex)
                {
                    lastError = ex;
                    currentRetry++;
                    Console.WriteLine($"请求失败，重试次数：{currentRetry}");
                    // 添加延迟等待以避免过度频繁的重试
                    await Task.Delay(2000);
                }
            }
            throw new HttpRequestException($"达到最大重试次数({retryCount})，仍然无法成功获取响应。", lastError);
        }
        //拼接 Url
        private string BuildRequestUrl(string endpoint, object parameters)
        {
            // 将传入的参数对象转换为查询字符串
            string queryString = string.Join("&", parameters.GetType().GetProperties()
                .Select(prop => $"{prop.Name}={Uri.EscapeDataString(prop.GetValue(parameters)?.ToString() ?? "")}"));

            // 构建最终的请求 URL
            string requestUrl = $"{_baseUrl.TrimEnd('/')}/{endpoint.Trim('/')}?{queryString}";

            // A base ending in '/' and endpoint "/a/b/" with new { channel = "x y" } give base +
            // "/a/b?channel=x%20y". Null property values become empty, and an object with no
            // properties leaves a trailing '?'.
            return requestUrl;
        }
    }
}
