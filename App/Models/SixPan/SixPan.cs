/*
 * The handler attaches the stored AccessToken as the Authorization header on every request sent
 * through it. The enum holds the numeric status codes of offline tasks, from Failed at -10 to
 * Completed at 100.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AcceleriderLite.Models.SixPan
{
    /// <summary>
    /// Sends the access token with every request.
    /// </summary>
    public class SixClientHandler : HttpClientHandler
    {
        public string AccessToken { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is added as-is, with no scheme prefix or format check.
            request.Headers.TryAddWithoutValidation("Authorization", AccessToken);
            return base.SendAsync(request, cancellationToken);
        }
    }

    public enum SixOfflineTaskStatus
    {
        Failed = -10,
        Waiting = 0,
        Downloading = 10,
        Completed = 100
    }
}
