/*
 * Provides string helpers for MD5 hex digests, Unix-second timestamps, parent paths, file-name
 * cleaning and pointing URLs at the configured API server. It also provides HttpClient helpers
 * that send requests through a handler applying that same URL rewrite. The rewrite reads
 * DefaultConfig.ApiServer each time it runs, so a change to the setting affects the next request.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AcceleriderLite.Models.Config;
using Newtonsoft.Json;

namespace AcceleriderLite.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, giving 32
        /// characters.
        /// </summary>
        public static string ToMd5(this string value)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Local or unspecified times are converted to UTC first, and the cast to long drops any
        /// fraction of a second.
        /// </summary>
        public static long ToTimestamp(this DateTime time) => (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>
        /// Example: "/a/b/" trims to "/a/b", whose last slash is at 2, giving "/a". "/a" finds its
        /// slash at 0 and a name without any slash gives -1, and both return "/".
        /// </summary>
        public static string GetParentPath(this string path)
        {
            var index = path.TrimEnd('/').LastIndexOf('/');
            return index <= 0 ? "/" : path.Substring(0, index);
        }

        /// <summary>
        /// Characters below 32 and the nine characters Windows forbids in file names each become
        /// '_', so the length never changes.
        /// </summary>
        public static string FixFileName(this string name) => string.Concat(name.Select(c => c < 32 || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c));

        /// <summary>
        /// Points the URL at DefaultConfig.ApiServer when it is set, keeping path and query.
        /// </summary>
        public static string ApplyApiServer(this string url) =>
            string.IsNullOrEmpty(DefaultConfig.ApiServer) ? url : DefaultConfig.ApiServer.TrimEnd('/') + new Uri(url).PathAndQuery;
    }

    public static class HttpClientExtensions
    {
        /// <summary>
        /// Every request from this client passes through ApiServerHandler before it goes out.
        /// </summary>
        public static HttpClient CreateClient() => new HttpClient(new ApiServerHandler());

        /// <summary>
        /// Serializes the body with Json.NET and returns the response text without checking the
        /// status code.
        /// </summary>
        public static async Task<string> PostJsonAsStringAsync(this HttpClient client, string url, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await client.PostAsync(url.ApplyApiServer(), content))
                return await response.Content.ReadAsStringAsync();
        }

        private class ApiServerHandler : HttpClientHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The rewrite runs at send time, so requests built with any absolute URL are
                // redirected too.
                request.RequestUri = new Uri(request.RequestUri.AbsoluteUri.ApplyApiServer());
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
