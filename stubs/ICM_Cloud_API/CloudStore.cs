// Stand-in for the central server's store: users and their organization's rows (from
// appsettings.json), sessions, the image id counter and the uploaded ICMUpdates batches, each with
// its rising server checkpoint. In memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using ServiceVersion = ClubContractsLib.ServiceVersion;
using VPAPIMessagesLib;

namespace ICM_Cloud_API
{
    public class CloudStore
    {
        public class CloudUser
        {
            public string Login { get; set; }
            public string Password { get; set; }
            public int UserId { get; set; }
            public Dictionary<int, string> Clubs { get; set; } = new Dictionary<int, string>();
        }

        /// <summary>
        /// Checkpoint is the server checkpoint the client holds; ChangeContext names the client, so
        /// its own uploads are not sent back to it, unless it downloads from zero (FromZero).
        /// </summary>
        public class Session
        {
            public CloudUser User;
            public long Checkpoint;
            public string ChangeContext;
            public bool FromZero;
        }

        private class Batch
        {
            public long Checkpoint;
            public string ChangeContext;
            public string Json;
        }

        private const string ServerChangeContext = "ICM_Cloud_API";
        private readonly object m_Lock = new object();
        private readonly List<CloudUser> m_Users;
        private readonly Dictionary<string, Session> m_Sessions = new Dictionary<string, Session>();
        private readonly List<Batch> m_Batches = new List<Batch>();
        private readonly IConfiguration m_Settings;
        private long m_ServerCheckpoint = 0;
        private int m_LastImageId;

        public CloudStore(IConfiguration Settings)
        {
            m_Settings = Settings;
            m_Users = Settings.GetSection("Users").Get<List<CloudUser>>() ?? new List<CloudUser>();
            m_LastImageId = Settings.GetValue<int>("FirstImageId") - 1;
            // The organization's rows (clubs, users, memberships, an open competition with its
            // type, level and awards) are the server's first batch.
            ICMUpdates Organization = Settings.GetSection("Organization").Get<ICMUpdates>();
            if (Organization != null)
            {
                Organization.TotalUpdateCount = Organization.NumUpdatesPresent;
                AddBatch(ServerChangeContext, Organization);
            }
        }

        public LoginResponse Login(string LoginName, string Password)
        {
            CloudUser User = m_Users.FirstOrDefault(u => string.Equals(u.Login, LoginName, StringComparison.OrdinalIgnoreCase) && u.Password == Password);
            if (User == null)
            {
                return null;
            }

            string Token = Guid.NewGuid().ToString("N");
            lock (m_Lock)
            {
                m_Sessions[Token] = new Session { User = User };
            }
            return new LoginResponse
            {
                SessionToken = Token,
                ServiceVersion = new ServiceVersion
                {
                    ServerDBGuid = m_Settings.GetValue<Guid>("ServerDBGuid"),
                    CurrentICMVersion = m_Settings.GetValue<string>("CurrentICMVersion"),
                    ServerUTCTime = DateTime.UtcNow,
                    ServerLocalTime = DateTime.Now,
                },
            };
        }

        /// <summary>
        /// The session of the request's "Authorization: Bearer token", or null.
        /// </summary>
        public Session GetSession(HttpRequest Request)
        {
            string Header = Request.Headers.Authorization.ToString();
            lock (m_Lock)
            {
                return Header.StartsWith("Bearer ") && m_Sessions.TryGetValue(Header.Substring(7), out Session S) ? S : null;
            }
        }

        public List<int> NewImageIds(int NumIds)
        {
            lock (m_Lock)
            {
                List<int> Ids = Enumerable.Range(m_LastImageId + 1, Math.Max(NumIds, 0)).ToList();
                m_LastImageId += Ids.Count;
                return Ids;
            }
        }

        /// <summary>
        /// Keeps a batch that holds anything under the next server checkpoint. Returns the error
        /// text, empty: this store takes every batch.
        /// </summary>
        public string Upload(Session S, long PriorServerCheckpoint, string ChangeContext, ICMUpdates Updates)
        {
            lock (m_Lock)
            {
                // A checkpoint from before this in-memory store began (the stand-in was restarted)
                // counts as none, so everything is sent again.
                S.Checkpoint = PriorServerCheckpoint > m_ServerCheckpoint ? 0 : PriorServerCheckpoint;
                S.ChangeContext = ChangeContext;
                S.FromZero = S.Checkpoint == 0;
                if (Updates != null && Updates.NumUpdatesPresent > 0)
                {
                    AddBatch(ChangeContext, Updates);
                }
                return "";
            }
        }

        /// <summary>
        /// One reply per call: the oldest batch that another client (or the server) stored after the
        /// session's checkpoint; from zero, the session's own batches too. The last reply has
        /// DownloadComplete set and carries the server's latest checkpoint, past the session's own
        /// uploads too.
        /// </summary>
        public ICMUpdates Download(Session S)
        {
            lock (m_Lock)
            {
                List<Batch> Pending = m_Batches.Where(b => b.Checkpoint > S.Checkpoint && (S.FromZero || b.ChangeContext != S.ChangeContext)).ToList();
                ICMUpdates Reply = Pending.Count == 0 ? new ICMUpdates() : JsonSerializer.Deserialize<ICMUpdates>(Pending[0].Json);
                if (Pending.Count <= 1)
                {
                    Reply.Flags |= ICMUpdates.ICMUpdates_Flags.DownloadComplete;
                    S.Checkpoint = m_ServerCheckpoint;
                }
                else
                {
                    S.Checkpoint = Pending[0].Checkpoint;
                }
                Reply.NewServerCheckpoint = S.Checkpoint;
                return Reply;
            }
        }

        /// <summary>
        /// Closes the open competitions of the user's clubs, as last uploaded, whose UTC close date
        /// is at or before CompDate. The closed copies are stored as a server batch, so every
        /// client downloads them. Returns how many were closed.
        /// </summary>
        public int CloseComps(Session S, DateTime CompDate)
        {
            lock (m_Lock)
            {
                Dictionary<Guid, Competition> Comps = new Dictionary<Guid, Competition>();
                foreach (ICMUpdates Updates in m_Batches.Select(b => JsonSerializer.Deserialize<ICMUpdates>(b.Json)))
                {
                    Updates.CompetitionUpdates?.ForEach(c => Comps[c.CompetitionId] = c);
                    Updates.CompetitionDeletes?.ForEach(id => Comps.Remove(id));
                }

                List<Competition> Closed = Comps.Values.Where(c => c.IsOpen && c.UtccloseDate <= CompDate && S.User.Clubs.ContainsKey(c.ClubId)).ToList();
                foreach (Competition Comp in Closed)
                {
                    Comp.IsOpen = false;
                    Comp.AlterUser = S.User.UserId;
                    Comp.AlterDate = DateTime.UtcNow;
                }
                if (Closed.Count > 0)
                {
                    AddBatch(ServerChangeContext, new ICMUpdates { CompetitionUpdates = Closed, TotalUpdateCount = Closed.Count });
                }
                return Closed.Count;
            }
        }

        private void AddBatch(string ChangeContext, ICMUpdates Updates)
        {
            m_Batches.Add(new Batch { Checkpoint = ++m_ServerCheckpoint, ChangeContext = ChangeContext, Json = JsonSerializer.Serialize(Updates) });
        }
    }
}
