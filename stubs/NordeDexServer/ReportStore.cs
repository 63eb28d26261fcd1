// Stand-in for the report web service: accounts, reports, votes, comments, playtime and uploads, in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NordeDexServer
{
    internal sealed class ReportStore
    {
        // Type and state codes as the client's NordeDexWebservice.Enums and ReportUserInfoDtoPu.StateText use them.
        public const byte Bug = 0, FeatureRequest = 1;
        public const byte Open = 0, InProgress = 1, Fixed = 2, NotReproducible = 3, Confirmed = 4, Discarded = 5,
            Rejected = 6, PublicVoting = 7, Planned = 8;

        private const int MaxRowsPerUser = 10, MostCommonCount = 20, SimilarCount = 10;
        private static readonly string[] UploadTypes = { "screenshot", "savegame", "logfile", "prevlogfile" };

        private readonly object _gate = new object();
        private readonly List<Account> _accounts = new List<Account>();
        private readonly List<Report> _reports = new List<Report>();
        private readonly List<ReportData> _rows = new List<ReportData>();
        private readonly List<UploadEntry> _uploads = new List<UploadEntry>();
        private int _uploadSeq;

        public AccountDto Login(LoginRequest r)
        {
            if (string.IsNullOrEmpty(r.SteamId) && string.IsNullOrEmpty(r.Uuid))
                throw new ServiceError(400, "steamId or uuid required");
            lock (_gate)
            {
                var a = !string.IsNullOrEmpty(r.SteamId)
                    ? _accounts.Find(x => x.SteamId == r.SteamId)
                    : _accounts.Find(x => string.IsNullOrEmpty(x.SteamId) && x.Uuid == r.Uuid);
                if (a == null)
                {
                    a = new Account { Id = _accounts.Count + 1, SteamId = r.SteamId, RegistrationTime = Now() };
                    _accounts.Add(a);
                }
                a.Uuid = r.Uuid ?? a.Uuid;
                a.Name = r.Name ?? a.Name;
                return new AccountDto { Id = a.Id, FeedbackMode = a.FeedbackMode, RegistrationTime = a.RegistrationTime };
            }
        }

        /// <summary>Returns the new report's id, or 0 (the client's "not created") for an unusable report.</summary>
        public int NewReport(ReportRequest r)
        {
            if (string.IsNullOrEmpty(r.ProjectToken) || string.IsNullOrEmpty(r.UserId) || string.IsNullOrWhiteSpace(r.Title)
                || string.IsNullOrWhiteSpace(r.Description) || r.Type > FeatureRequest)
                return 0;
            lock (_gate)
            {
                var report = new Report { Id = _reports.Count + 1, Request = r, Time = Now() };
                _reports.Add(report);
                return report.Id;
            }
        }

        /// <summary>A row is one "I have this problem" vote by a user; returns its id, or 0 when refused.</summary>
        public int NewReportData(ReportDataRequest r)
        {
            lock (_gate)
            {
                var report = Find(r.ReportId);
                if (report == null || string.IsNullOrEmpty(r.UserId) || report.State == Discarded
                    || ActiveRows(report.Id).Count(x => x.UserId == r.UserId) >= MaxRowsPerUser)
                    return 0;
                var row = new ReportData
                {
                    Id = _rows.Count + 1, ReportId = report.Id, UserId = r.UserId, SystemInfo = r.SystemInfoDto, Time = Now()
                };
                _rows.Add(row);
                return row.Id;
            }
        }

        /// <summary>Withdraws all of the caller's votes on a report (rows, comments and files are kept); returns how many.</summary>
        public int RemoveVote(ReportDataRequest r)
        {
            lock (_gate)
            {
                if (Find(r.ReportId) == null)
                    throw new ServiceError(404, "unknown report");
                var mine = ActiveRows(r.ReportId).Where(x => x.UserId == r.UserId).ToList();
                mine.ForEach(x => x.VoteRemoved = true);
                return mine.Count;
            }
        }

        public int AddComment(CommentRequest r)
        {
            if (string.IsNullOrWhiteSpace(r.Comment))
                throw new ServiceError(400, "empty comment");
            lock (_gate)
            {
                var row = _rows.Find(x => x.Id == r.ReportDataId) ?? throw new ServiceError(404, "unknown report data");
                if (row.UserId != r.UserId)
                    throw new ServiceError(403, "report data of another user");
                row.Comments.Add(r.Comment);
                return row.Comments.Count;
            }
        }

        /// <summary>Adds one minute to the account's playtime in the project; returns the total.</summary>
        public int AddPlaytimeMinute(PlaytimeRequest r)
        {
            lock (_gate)
            {
                var a = _accounts.Find(x => !string.IsNullOrEmpty(r.SteamId) && x.SteamId == r.SteamId)
                        ?? throw new ServiceError(404, "unknown account");
                var key = r.ProjectToken ?? "";
                a.PlaytimeMinutes.TryGetValue(key, out var minutes);
                return a.PlaytimeMinutes[key] = minutes + 1;
            }
        }

        // The developers' side, which the game never calls: for tests only.
        internal void SetState(int reportId, byte state, string devComment = null, string fixedGameVersion = null)
        {
            lock (_gate)
            {
                var report = Find(reportId) ?? throw new ServiceError(404, "unknown report");
                report.State = state;
                report.DevComment = devComment ?? report.DevComment;
                report.FixedGameVersion = fixedGameVersion ?? report.FixedGameVersion;
            }
        }

        internal void SetFeedbackMode(string steamId, byte feedbackMode)
        {
            lock (_gate)
                _accounts.Find(x => x.SteamId == steamId).FeedbackMode = feedbackMode;
        }

        internal int Playtime(string steamId, string projectToken)
        {
            lock (_gate)
                return _accounts.Find(x => x.SteamId == steamId)?.PlaytimeMinutes.GetValueOrDefault(projectToken) ?? 0;
        }

        internal List<string> Comments(int reportDataId)
        {
            lock (_gate)
                return _rows.Find(x => x.Id == reportDataId)?.Comments.ToList();
        }

        /// <summary>The report's uploads as (type, report data id, file).</summary>
        internal List<(string Type, int ReportDataId, StoredFile File)> Files(int reportId)
        {
            lock (_gate)
                return _uploads.Where(x => x.ReportId == reportId).OrderBy(x => x.Seq).Select(x => (x.Type, x.ReportDataId, x.Files[0])).ToList();
        }

        internal List<(int Id, bool VoteRemoved)> Rows(int reportId)
        {
            lock (_gate)
                return _rows.Where(x => x.ReportId == reportId).Select(x => (x.Id, x.VoteRemoved)).ToList();
        }

        /// <summary>Open reports of one type in the caller's language, most votes first.</summary>
        public List<ReportUserInfo> MostCommon(string projectToken, string userId, string language, byte type)
        {
            lock (_gate)
            {
                return Public(projectToken, language, type)
                    .Where(x => x.State is Open or InProgress or Confirmed or PublicVoting or Planned)
                    .Select(x => Info(x, userId))
                    .OrderByDescending(x => x.Votes).ThenByDescending(x => x.Time)
                    .Take(MostCommonCount).ToList();
            }
        }

        /// <summary>Reports of one type whose title or description shares words with the summary, best match first.</summary>
        public List<ReportUserInfo> Similar(string projectToken, string input, string userId, string language, byte type)
        {
            var query = Words(input).ToHashSet();
            lock (_gate)
            {
                return Public(projectToken, language, type)
                    .Select(x => (Report: x, Score: Score(query, x)))
                    .Where(x => x.Score > 0)
                    .Select(x => (Info: Info(x.Report, userId), x.Score))
                    .OrderByDescending(x => x.Score).ThenByDescending(x => x.Info.Votes).ThenByDescending(x => x.Info.Time)
                    .Take(SimilarCount).Select(x => x.Info).ToList();
            }
        }

        /// <summary>Reports the user filed or votes for, newest first.</summary>
        public List<ReportUserInfo> Mine(string projectToken, string userId)
        {
            lock (_gate)
            {
                return Involved(projectToken, userId).Select(x => Info(x, userId)).ToList();
            }
        }

        /// <summary>The user's reports (filed or voted) that are fixed/implemented in the version the game runs, or earlier.</summary>
        public List<ReportUserInfo> Changelog(string projectToken, string version, string userId)
        {
            lock (_gate)
            {
                return Involved(projectToken, userId)
                    .Where(x => x.State == Fixed && (x.FixedGameVersion.Length == 0 || CompareVersions(x.FixedGameVersion, version) <= 0))
                    .Select(x => Info(x, userId)).ToList();
            }
        }

        /// <summary>Stores the uploaded file(s) under (report, report data, type), replacing an earlier upload of the same key.</summary>
        public int Upload(int reportId, int reportDataId, string userId, string type, List<StoredFile> files)
        {
            if (!UploadTypes.Contains(type))
                throw new ServiceError(400, "unknown upload type");
            if (files.Count == 0)
                throw new ServiceError(400, "no file");
            lock (_gate)
            {
                var report = Find(reportId) ?? throw new ServiceError(404, "unknown report");
                // Report data id 0 is the screenshot sent alongside a new report, before its data row exists.
                var owner = reportDataId == 0
                    ? report.Request.UserId
                    : _rows.Find(x => x.Id == reportDataId && x.ReportId == reportId)?.UserId
                      ?? throw new ServiceError(404, "unknown report data");
                if (owner != userId)
                    throw new ServiceError(403, "report data of another user");
                _uploads.RemoveAll(x => x.ReportId == reportId && x.ReportDataId == reportDataId && x.Type == type);
                _uploads.Add(new UploadEntry
                {
                    Seq = ++_uploadSeq, ReportId = reportId, ReportDataId = reportDataId, UserId = userId, Type = type, Files = files
                });
                return files.Sum(x => x.Bytes.Length);
            }
        }

        /// <summary>The report's first stored screenshot, or null.</summary>
        public StoredFile Screenshot(int reportId)
        {
            lock (_gate)
            {
                return _uploads.Where(x => x.ReportId == reportId && x.Type == "screenshot")
                    .OrderBy(x => x.Seq).Select(x => x.Files[0]).FirstOrDefault();
            }
        }

        private Report Find(int id) => _reports.Find(x => x.Id == id);

        private IEnumerable<ReportData> ActiveRows(int reportId) => _rows.Where(x => x.ReportId == reportId && !x.VoteRemoved);

        private IEnumerable<Report> Public(string projectToken, string language, byte type) =>
            _reports.Where(x => x.Request.ProjectToken == projectToken && x.Request.Type == type && x.State != Discarded
                                && string.Equals(x.Request.Language, language, StringComparison.OrdinalIgnoreCase));

        private IEnumerable<Report> Involved(string projectToken, string userId) =>
            _reports.Where(x => x.Request.ProjectToken == projectToken
                                && (x.Request.UserId == userId || ActiveRows(x.Id).Any(d => d.UserId == userId)))
                .OrderByDescending(x => x.Time).ThenByDescending(x => x.Id);

        private ReportUserInfo Info(Report r, string userId)
        {
            var rows = ActiveRows(r.Id).ToList();
            var mine = rows.Count(x => x.UserId == userId);
            return new ReportUserInfo
            {
                Id = r.Id, Title = r.Request.Title, Description = r.Request.Description, Version = r.Request.Version ?? "",
                State = r.State, Votes = rows.Select(x => x.UserId).Distinct().Count(), DevComment = r.DevComment,
                FixedGameVersion = r.FixedGameVersion, Time = r.Time, Type = r.Request.Type, UserHasVoted = mine > 0,
                MoreVotesOfThisUserPossible = r.State != Discarded && mine < MaxRowsPerUser
            };
        }

        /// <summary>How many summary words a report's words contain (a word also matches its longer forms, e.g. crash/crashes).</summary>
        private static int Score(HashSet<string> query, Report r)
        {
            var words = Words(r.Request.Title + " " + r.Request.Description).ToList();
            return query.Count(q => words.Any(w => w.StartsWith(q) || q.StartsWith(w)));
        }

        private static IEnumerable<string> Words(string text) =>
            Regex.Matches(text ?? "", @"[\p{L}\p{N}]+").Select(m => m.Value.ToLowerInvariant()).Where(w => w.Length >= 3);

        private static int CompareVersions(string a, string b)
        {
            var x = Numbers(a);
            var y = Numbers(b);
            for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                var d = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
                if (d != 0)
                    return d;
            }
            return 0;
        }

        private static long[] Numbers(string s) =>
            Regex.Matches(s ?? "", @"\d+").Select(m => long.TryParse(m.Value, out var n) ? n : long.MaxValue).ToArray();

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private sealed class Account
        {
            public int Id;
            public string SteamId, Uuid, Name;
            public byte FeedbackMode;
            public long RegistrationTime;
            public readonly Dictionary<string, int> PlaytimeMinutes = new Dictionary<string, int>();
        }

        private sealed class Report
        {
            public int Id;
            public ReportRequest Request;
            public byte State;
            public string DevComment = "", FixedGameVersion = "";
            public long Time;
        }

        private sealed class ReportData
        {
            public int Id, ReportId;
            public string UserId;
            public SystemInfo SystemInfo;
            public long Time;
            public bool VoteRemoved;
            public readonly List<string> Comments = new List<string>();
        }

        private sealed class UploadEntry
        {
            public int Seq, ReportId, ReportDataId;
            public string UserId, Type;
            public List<StoredFile> Files;
        }
    }

    internal sealed class ServiceError : Exception
    {
        public readonly int Status;

        public ServiceError(int status, string message) : base(message) => Status = status;
    }

    internal sealed record StoredFile(string Name, string ContentType, byte[] Bytes);

    // Wire shapes (camelCase on the wire, as the client's DTO fields).
    internal sealed class LoginRequest { public string SteamId, Uuid, Check, Name; }

    internal sealed class SystemInfo
    {
        public string Os, Processor, GraphicsAPI, GraphicsProcessor, GraphicsVendor, Uuid;
        public int Ram, GraphicsMemory;
    }

    internal sealed class ReportRequest
    {
        public string ProjectToken, UserId, Title, Description, Version, Language;
        public byte Type;
        public SystemInfo SystemInfoDto;
    }

    internal sealed class ReportDataRequest
    {
        public int ReportId;
        public string UserId;
        public SystemInfo SystemInfoDto;
    }

    internal sealed class CommentRequest
    {
        public string Comment, UserId;
        public int ReportDataId;
    }

    internal sealed class PlaytimeRequest { public string SteamId, ProjectToken; }

    internal sealed class AccountDto
    {
        public int Id;
        public byte FeedbackMode;
        public long RegistrationTime;
    }

    internal sealed class ReportUserInfo
    {
        public int Id;
        public string Title, Description, Version;
        public byte State;
        public int Votes;
        public string DevComment, FixedGameVersion;
        public long Time;
        public byte Type;
        public bool UserHasVoted, MoreVotesOfThisUserPossible;
    }
}
