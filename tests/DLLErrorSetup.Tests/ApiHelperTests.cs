/*
 * Runs ApiHelper against LocalServer instances on loopback. The tests cover building a query
 * string from an anonymous object, a retry after one HTTP 500, and the exception raised when no
 * server answers.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DLLErrorSetup.Help;
using Xunit;

namespace DLLErrorSetup.Tests
{
    public class ApiHelperTests
    {
        [Fact]
        public async Task QueryStringFromTheParameterObjectReachesTheServer()
        {
            using (var server = new LocalServer((request, index) => LocalServer.Reply(200, "{\"Succ\":true}")))
            {
                string answer = await new ApiHelper(server.Url).GetApiResponseAsync("/pull/record/getDownloadUrl/", new { channel = "DLL Fixer&1", page = 2 });
                Assert.Equal("{\"Succ\":true}", answer);
                // The trailing slash of the path is dropped, and properties become keys in
                // declaration order. The space is encoded as %20 and the & inside the value as
                // %26, so it cannot split the parameter.
                Assert.Equal("/pull/record/getDownloadUrl?channel=DLL%20Fixer%261&page=2", server.Requests.Single().RawUrl);
            }
        }

        [Fact]
        public async Task RetryHttpGetAsyncAnswersAfterOneFailure()
        {
            // The handler's index counts requests: the first gets 500 and later ones get 200. With
            // three tries allowed, exactly two requests are made.
            using (var server = new LocalServer((request, index) => index == 0 ? LocalServer.Reply(500, "") : LocalServer.Reply(200, "second")))
            {
                Assert.Equal("second", await new ApiHelper(server.Url).RetryHttpGetAsync("api", new { id = 1 }, 3));
                Assert.Equal(2, server.Requests.Count);
            }
        }

        [Fact]
        public async Task RetryHttpGetAsyncThatNeverAnswersKeepsTheCause()
        {
            string url;
            using (var server = new LocalServer((request, index) => LocalServer.Reply(200, "")))
            {
                // The server is disposed before use, so the URL points at a port that nothing is
                // listening on.
                url = server.Url;
            }
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => new ApiHelper(url).RetryHttpGetAsync("api", new { id = 1 }, 1));
            // With one try, the HttpRequestException still keeps the underlying cause two levels
            // down.
            Assert.NotNull(error.InnerException?.InnerException);
        }
    }
}
