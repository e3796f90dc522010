/*
 * Wraps the remote file service's JSON API for one signed-in user. Static factory methods log in
 * by password, by polling a web destination, or by a stored access token, and each builds a
 * SixAccount around the HttpClient that every later call reuses. Instance methods post small
 * anonymous objects through PostJsonAsStringAsync, parse the reply with JToken, and map fields
 * into properties, SixFile lists or small result classes. Throughout, a reply that contains a
 * "success" key is treated as a failure. RefreshUserInfoAsync fills the profile and offline-quota
 * properties, so those stay at their defaults until it has run.
 */
using AcceleriderLite.Extensions;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace AcceleriderLite.Models.SixPan
{
    public class SixAccount
    {
        /// <summary>
        /// Built once in a factory method and reused by every instance call. It carries the cookie
        /// container or the SixClientHandler configured at login.
        /// </summary>
        public HttpClient Client { get; }

        /// <summary>
        /// Null after password login. In the other two login paths it holds the token that was
        /// passed in or returned by the service.
        /// </summary>
        public string AccessToken { get; }

        public string Username { get; private set; }

        public long Identity { get; private set; }

        public long UsedSpace { get; private set; }

        public long TotalSpace { get; private set;  }

        public int OfflineQuota { get; private set; }

        /// <summary>
        /// Unlike the other counters this has a public setter, so code outside the class can change
        /// it between refreshes.
        /// </summary>
        public int OfflineUsed { get; set; }

        /// <summary>
        /// Only the static login methods create accounts.
        /// </summary>
        private SixAccount(HttpClient client, string token)
        {
            Client = client;
            AccessToken = token;
        }

        public async static Task<SixAccount> LoginWithUsernameOrPhoneAsync(string value, string password)
        {
            // A fresh cookie container keeps any cookies set by the login reply in this handler,
            // so later requests through the same client send them.
            var clienthandler = new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = new CookieContainer()
            };
            var client = new HttpClient(clienthandler);
            var jsonString =
            await client.PostJsonAsStringAsync("https://api.6pan.cn/v3/user/login", new
            {
                loginType = value,
                password = password.ToMd5()
            });
            var token = JToken.Parse(jsonString);
            // This tests only whether the key is present, not its value: a reply holding "success"
            // at all is taken as failure, and its "message" becomes the exception text.
            if (token["success"] != null)
            {
                throw new AccountLoginFailedException(token["message"].ToString());
            }
            // No token is stored here; the returned account relies only on the client and its
            // cookies.
            return new SixAccount(client, null);
        }

        /// <summary>
        /// Requests a new destination string, which LoginWithWebTokenAsync later checks. Returns
        /// null when the reply has no "destination" field.
        /// </summary>
        public async static Task<string> CreateDestinationAsync()
        {
            using (var client = new HttpClient())
            {
                var jsonString =
                    await client.PostJsonAsStringAsync("https://api.6pan.cn/v3/user/createDestination", new
                    {
                        timestamp = DateTime.Now.ToTimestamp()
                    });
                var token = JToken.Parse(jsonString);
                return token["destination"]?.ToString();
            }
        }

        public async static Task<SixAccount> LoginWithWebTokenAsync(string dest)
        {
            using (var client = new HttpClient())
            {
                var jsonString =
                    await client.PostJsonAsStringAsync("https://api.6pan.cn/v3/user/checkDestination", new
                    {
                        destination = dest
                    });
                var token = JToken.Parse(jsonString);
                // A missing status becomes 0, which matches no case and falls through to return
                // null, the same outcome as status 10. Status -10 throws, and only 100 builds an
                // account.
                var status = token["status"]?.ToObject<int>() ?? 0;
                switch(status)
                {
                    case -10:
                        throw new AccountLoginFailedException("destination expired.");
                    case 10:
                        return null;
                    case 100:
                        var result = token["token"]?.ToString();
                        // The returned token is given both to the handler and to the account, and
                        // the profile is loaded before returning; the bool from
                        // RefreshUserInfoAsync is not checked on this path.
                        var acc = new SixAccount(new HttpClient(new SixClientHandler()
                        {
                            AccessToken = result
                        }), result);
                        await acc.RefreshUserInfoAsync();
                        return acc;
                }
            }
            return null;
        }

        public async static Task<SixAccount> LoginWithAccessTokenAsync(string token)
        {
            var client = new HttpClient(new SixClientHandler()
            {
                AccessToken = token
            });
            var account = new SixAccount(client, token);
            // A rejected token is reported as null rather than as an exception, based on the
            // refresh returning false.
            if (!await account.RefreshUserInfoAsync())
            {
                return null;
            }
            return account;
        }

        /// <summary>
        /// Makes two requests in order: the profile first, then the offline quota. If the profile
        /// reply fails, the method returns false and leaves every property unchanged. The quota
        /// reply is read without a failure check, so its missing fields become 0. Returns true once
        /// both replies are parsed.
        /// </summary>
        public async Task<bool> RefreshUserInfoAsync()
        {
            var jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/user/info", new
                {
                    timestamp = DateTime.Now.ToTimestamp()
                });
            var json = JToken.Parse(jsonString);
            if (json["success"] != null)
            {
                return false;
            }
            Username = json.SelectToken("name")?.ToString();
            Identity = json.SelectToken("identity")?.ToObject<long>() ?? 0;
            UsedSpace = json.SelectToken("spaceUsed")?.ToObject<long>() ?? 0;
            TotalSpace = json.SelectToken("spaceCapacity")?.ToObject<long>() ?? 0;

            jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/offline/quota", new
                {
                    timestamp = DateTime.Now.ToTimestamp()
                });
            json = JToken.Parse(jsonString);
            OfflineQuota = json["dailyQuota"]?.ToObject<int>() ?? 0;
            OfflineUsed = json["dailyUsed"]?.ToObject<int>() ?? 0;
            return true;
        }

        /// <summary>
        /// Reads at most 500 entries starting at offset 0. A reply without a "parent" token gives
        /// an empty list. Each file's Owner is set to this account so that SixFile can later list
        /// its own children.
        /// </summary>
        public async Task<List<SixFile>> GetFileListByPathAsync(string path = "/")
        {
            var result = new List<SixFile>();
            var jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/files/list", new
                {
                    folderPath = path,
                    start = 0,
                    limit = 500
                });
            var json = JToken.Parse(jsonString);
            if (json.SelectToken("parent") == null)
            {
                return result;
            }
            result.AddRange(json.SelectToken("dataList").ToObject<SixFile[]>());
            result.ForEach(v => v.Owner = this);
            return result;
        }

        public async Task<string> GetDownloadAddressByPathAsync(string path)
        {
            var jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/file/download", new
                {
                    path
                });
            var json = JToken.Parse(jsonString);
            return json.SelectToken("downloadAddress")?.ToString();
        }

        /// <summary>
        /// All paths go in one request. True means only that the reply lacked a "success" key.
        /// </summary>
        public async Task<bool> DeleteFileByPathAsync(string[] path)
        {
            var jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/file/trash", new
                {
                    paths = path
                });
            var json = JToken.Parse(jsonString);
            return json["success"] == null;
        }

        public async Task<SixFile> GetFileByPathAsync(string path)
        {
            var folder = await GetFileListByPathAsync(path.GetParentPath());
            // Matches the last path segment exactly against FileName in the folder given by
            // GetParentPath, and returns null if there is no match. For example, "/a/b.txt" is
            // looked up as "b.txt".
            return folder.FirstOrDefault(v => v.FileName == System.IO.Path.GetFileName(path));
        }

        public async Task CreateDirectoryAsync(string path)
        {
            // The reply is discarded, so callers get no signal of success or failure.
            await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/file", new
                {
                    path
                });
        }

        public async Task<OfflineParseResult> ParseOfflineTaskAsync(string url, string pass = "")
        {
            var jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/offline/parse", new
                {
                    textLink = url,
                    password = pass
                });
            var json = JToken.Parse(jsonString);
            // Both branches return an OfflineParseResult. Callers tell them apart by ErrorMessage,
            // which is set only here, though it stays null if the reply has no "message".
            if (json["success"] != null)
            {
                return new OfflineParseResult
                {
                    ErrorMessage = json["message"]?.ToString()
                };
            }
            else
            {
                return new OfflineParseResult
                {
                    TaskHash = json["hash"]?.ToString(),
                    Identity = json.SelectToken("info.identity")?.ToString(),
                    TaskName = json.SelectToken("info.name")?.ToString(),
                    TaskSize = json.SelectToken("info.size")?.ToObject<long>() ?? 0
                };

            }
        }

        public async Task<bool> AddOfflineTaskAsync(string hash, string path)
        {
            var jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/offline/add", new
                {
                    simpleTasks = new[]
                    {
                        new
                        {
                            hash = hash
                        }
                    },
                    path = path
                });
            var json = JToken.Parse(jsonString);
            // Sends a single task hash. A missing successCount compares null to 1 and gives false,
            // so true means exactly one task was reported added.
            return json["successCount"]?.ToObject<int>() == 1;
        }

        public async Task<UploadTokenResult> GetUploadTokenAsync(string path, string name, string hash)
        {
            var jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/file/uploadToken", new
                {
                    path = path,
                    name = name,
                    hash = hash
                });
            var json = JToken.Parse(jsonString);
            // When "created" is true, the result carries only Cached and leaves the token and URL
            // null.
            if (json["created"]?.ToObject<bool>() ?? false)
            {
                return new UploadTokenResult()
                {

                    Cached = true
                };
            }
            return new UploadTokenResult()
            {
                UploadToken = json.SelectToken("uploadToken")?.ToString(),
                UploadUrl = json.SelectToken("partUploadUrl")?.ToString()
            };
        }

        public async Task<List<SixOfflineTask>> GetOfflineTaskListAsync()
        {
            var jsonString =
                await Client.PostJsonAsStringAsync("https://api.6pan.cn/v3/offline/list", new
                {
                    start = 0,
                    limit = 500
                });
            var json = JToken.Parse(jsonString);
            // A failure and a missing dataList both yield an empty list. As with file listing,
            // only the first 500 tasks are read.
            if (json["success"] != null) return new List<SixOfflineTask>();
            return json["dataList"]?.ToObject<List<SixOfflineTask>>() ?? new List<SixOfflineTask>();
        }
    }

    /// <summary>
    /// Overrides Message to expose the text passed in, because the base constructor is never given
    /// it.
    /// </summary>
    public class AccountLoginFailedException : Exception
    {
        public AccountLoginFailedException(string message)
        {
            this.Message = message;
        }
        public override string Message { get; }
    }

    /// <summary>
    /// Filled by ParseOfflineTaskAsync with either the task fields or ErrorMessage, never both.
    /// </summary>
    public class OfflineParseResult
    {
        public string Identity { get; set; }

        public string TaskHash { get; set; }

        public string TaskName { get; set; }

        public long TaskSize { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// When Cached is true, UploadToken and UploadUrl are left null.
    /// </summary>
    public class UploadTokenResult
    {
        public string UploadToken { get; set; }

        public string UploadUrl { get; set; }

        public bool Cached { get; set; }
    }
}
