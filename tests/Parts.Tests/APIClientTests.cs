using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VPAPIMessagesLib;
using VPEnumsLib;
using Xunit;

namespace Parts.Tests
{
    /// <summary>
    /// Starts the server stand-in (stubs/ICM_Cloud_API, built beside this project) on a free
    /// loopback port and points APIClient at it through the ICM_API_URL setting.
    /// </summary>
    public sealed class CloudApiServer : IDisposable
    {
        private readonly Process m_Process;

        public CloudApiServer()
        {
            // Binding port 0 makes the system pick a free loopback port. The listener is stopped
            // at once so that the server process can bind the same port.
            TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            int Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();

            // This assumes the server's build output sits at the same path below
            // stubs/ICM_Cloud_API as this project's output below tests/Parts.Tests.
            string Dir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Parts.Tests"), Path.Combine("stubs", "ICM_Cloud_API"));
            m_Process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(Dir, "ICM_Cloud_API.dll"), "--urls", $"http://127.0.0.1:{Port}" }, WorkingDirectory = Dir });
            // xUnit builds the class fixture before any test in the class runs, so every APIClient
            // made by these tests reads this address.
            Environment.SetEnvironmentVariable("ICM_API_URL", $"http://127.0.0.1:{Port}");
            // The server is ready once a TCP connect succeeds. Tries 0 to 299 are retried after
            // 100 ms, about 30 s in all. The next SocketException escapes the filter and fails the
            // fixture.
            for (int Try = 0; ; Try++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) { } return; }
                catch (SocketException) when (Try < 300) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started under dotnet, not only the host
            // process.
            m_Process.Kill(true);
        }
    }

    public class APIClientTests : IClassFixture<CloudApiServer>
    {
        private static async Task<APIClient> LoginAsync()
        {
            APIClient Client = new APIClient();
            await Client.LoginAsync("demo", "demo");
            return Client;
        }

        [Fact]
        public async Task LoginReturnsServiceVersionAndClubList()
        {
            using APIClient Client = new APIClient();
            LoginResponse Login = await Client.LoginAsync("demo", "demo");
            Assert.Equal(new Guid("6f1c2a3e-5b7d-4e89-a0b1-c2d3e4f5a6b7"), Login.ServiceVersion.ServerDBGuid);
            Assert.Equal("Demo Camera Club", (await Client.GetClubListAsync())[101]);
        }

        [Fact]
        public async Task WrongPasswordAndNoSessionAreRefused()
        {
            using APIClient Client = new APIClient();
            await Assert.ThrowsAsync<HttpRequestException>(() => Client.LoginAsync("demo", "wrong"));
            await Assert.ThrowsAsync<HttpRequestException>(() => Client.GetClubListAsync());
            // Without a session the upload does not throw. It reports the refusal as a non-empty
            // string.
            Assert.NotEmpty(await Client.UploadUpdatesFromClientAsync(VPEnums.SyncActivity.None, 0, new ICMUpdates(), "x"));
        }

        [Fact]
        public async Task ImageIdsAreUnique()
        {
            using APIClient A = await LoginAsync(), B = await LoginAsync();
            List<int> Ids = (await A.GetImageIdsAsync(5)).Concat(await B.GetImageIdsAsync(3)).ToList();
            // Five ids from one session and three from another give 8 distinct ids, so ids are
            // unique across sessions, not only within one.
            Assert.Equal(8, Ids.Distinct().Count());
        }

        /// <summary>
        /// One sync as the program runs it: an upload (nothing new) from the checkpoint, then
        /// download until DownloadComplete.
        /// </summary>
        private static async Task<(List<Competition> Comps, long Checkpoint)> SyncAsync(APIClient Client, string Context, long Checkpoint)
        {
            // An empty string means the upload was accepted. Its checkpoint sets where the
            // following downloads start.
            Assert.Equal("", await Client.UploadUpdatesFromClientAsync(VPEnums.SyncActivity.None, Checkpoint, new ICMUpdates(), Context));
            List<Competition> Comps = new List<Competition>();
            ICMUpdates Reply;
            do
            {
                // One sync may span several batches, so this loops until a batch carries
                // DownloadComplete. A batch without competitions may give a null list.
                Reply = await Client.DownloadUpdatesToClientAsync();
                Comps.AddRange(Reply.CompetitionUpdates ?? new List<Competition>());
            }
            while (!Reply.Flags.HasFlag(ICMUpdates.ICMUpdates_Flags.DownloadComplete));
            return (Comps, Reply.NewServerCheckpoint);
        }

        [Fact]
        public async Task UploadIsDownloadedByOtherClientOnceAndClosedCompFollows()
        {
            using APIClient A = await LoginAsync(), B = await LoginAsync();
            Competition Due = new Competition { CompetitionId = Guid.NewGuid(), ClubId = 101, IsOpen = true, UtccloseDate = DateTime.UtcNow.AddDays(-1) };
            Competition Later = new Competition { CompetitionId = Guid.NewGuid(), ClubId = 101, IsOpen = true, UtccloseDate = DateTime.UtcNow.AddYears(1) };
            string ContextA = Guid.NewGuid().ToString(), ContextB = Guid.NewGuid().ToString();
            Assert.Equal("", await A.UploadUpdatesFromClientAsync(VPEnums.SyncActivity.None, 0, new ICMUpdates { CompetitionUpdates = new List<Competition> { Due, Later } }, ContextA));

            var First = await SyncAsync(B, ContextB, 0);
            Assert.Equal(2, First.Comps.Count(c => c.CompetitionId == Due.CompetitionId || c.CompetitionId == Later.CompetitionId));
            // The second sync starts from this checkpoint, so it must have moved past 0.
            Assert.True(First.Checkpoint > 0);

            // The stand-in's own open competition closes too once its close date has passed.
            Assert.True(await A.CloseCompsAsync(DateTime.UtcNow) >= 1);
            // From the first checkpoint, Due comes back once more because closing changed it.
            // Later was not touched, so it is not sent again.
            var Second = await SyncAsync(B, ContextB, First.Checkpoint);
            Assert.False(Second.Comps.Single(c => c.CompetitionId == Due.CompetitionId).IsOpen);
            Assert.DoesNotContain(Second.Comps, c => c.CompetitionId == Later.CompetitionId);
        }
    }
}
