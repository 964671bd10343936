using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using LorsaVik;
using VPEnumsLib;

namespace VPAPIMessagesLib
{
    /// <summary>
    /// Our web API class: the client of the central server, over HTTP with JSON. The server's
    /// address is the ICM_API_URL setting (an environment variable) when it is set, else the host
    /// of the region saved in the program's config. LoginAsync opens the session; every later call
    /// sends its token back. A call the server refuses throws HttpRequestException with the
    /// server's text, except an upload, which returns that text.
    /// </summary>
    public class APIClient : IDisposable
    {
        private readonly HttpClient m_HttpClient;

        public APIClient()
        {
            string ServiceUrl = Environment.GetEnvironmentVariable("ICM_API_URL");
            if (string.IsNullOrEmpty(ServiceUrl))
            {
                Enum.TryParse(ICMdb.HostRegionString, out VPEnums.HostingRegions HostingRegion);
                ServiceUrl = "https://" + VPEnums.HostingURL(HostingRegion);
            }

            // Syncs of a large club take long on the server, so the timeout is generous.
            m_HttpClient = new HttpClient { BaseAddress = new Uri(ServiceUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(10) };
        }

        public async Task<LoginResponse> LoginAsync(string LoginName, string Password)
        {
            ConnectionRequest Request = new ConnectionRequest
            {
                Authentication = Convert.ToBase64String(Encoding.UTF8.GetBytes(LoginName + ":" + Password)),
                Local_Id = Environment.MachineName,
            };
            LoginResponse Response = await ReadAsync<LoginResponse>(await m_HttpClient.PostAsJsonAsync("api/login", Request));
            m_HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Response.SessionToken);
            return Response;
        }

        /// <summary>
        /// The clubs of the signed-in user, by club id.
        /// </summary>
        public async Task<Dictionary<int, string>> GetClubListAsync()
        {
            return await ReadAsync<Dictionary<int, string>>(await m_HttpClient.GetAsync("api/clubs"));
        }

        /// <summary>
        /// Closes the open competitions whose UTC close date is at or before CompDate. Returns how
        /// many were closed.
        /// </summary>
        public async Task<int> CloseCompsAsync(DateTime CompDate)
        {
            return await ReadAsync<int>(await m_HttpClient.PostAsJsonAsync("api/competitions/close", CompDate));
        }

        /// <summary>
        /// NumIds new image ids, none handed out before.
        /// </summary>
        public async Task<List<int>> GetImageIdsAsync(int NumIds)
        {
            return await ReadAsync<List<int>>(await m_HttpClient.PostAsJsonAsync("api/imageids", NumIds));
        }

        /// <summary>
        /// Returns the server's error text, or an empty string when the batch was taken.
        /// </summary>
        public async Task<string> UploadUpdatesFromClientAsync(VPEnums.SyncActivity SyncActivity, long PriorServerCheckpoint, ICMUpdates Updates, string ClientChangeContext)
        {
            string Url = string.Format("api/updates?syncActivity={0}&priorServerCheckpoint={1}&changeContext={2}",
                (int)SyncActivity, PriorServerCheckpoint, Uri.EscapeDataString(ClientChangeContext ?? ""));
            HttpResponseMessage Response = await m_HttpClient.PostAsJsonAsync(Url, Updates);
            string ErrMsg = await Response.Content.ReadAsStringAsync();
            // A refusal that carries no text must still not read as success.
            return Response.IsSuccessStatusCode || ErrMsg.Length > 0 ? ErrMsg : Response.StatusCode.ToString();
        }

        /// <summary>
        /// One reply of the download; the caller asks again until a reply has DownloadComplete set.
        /// </summary>
        public async Task<ICMUpdates> DownloadUpdatesToClientAsync()
        {
            return await ReadAsync<ICMUpdates>(await m_HttpClient.GetAsync("api/updates"));
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage Response)
        {
            if (!Response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(await Response.Content.ReadAsStringAsync(), null, Response.StatusCode);
            }
            return await Response.Content.ReadFromJsonAsync<T>();
        }

        public void Dispose()
        {
            m_HttpClient.Dispose();
        }
    }
}
