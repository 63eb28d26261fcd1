/*
 * Exercises the feedback report client end to end against the store behind FeedbackScene. It
 * covers direct API calls, the manager's login and playtime schedule, report upload with its
 * attached files, failure callbacks, and the state text and colour shown for each report. Every
 * test creates its own scene and acts as scene.Me with scene.Token, reading results back through
 * scene.Store or the API. Timed behaviour is driven by stepping 0.5 s frames and by waiting with
 * Until. The tests sit in the PlayerLoop collection, so xUnit never runs them in parallel with the
 * other tests in that collection.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using NordeDexWebservice.Responses.Requests;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.NordeDex
{
    [Collection("PlayerLoop")]
    public class NordeDexClientTests
    {
        [Fact]
        public void ClientSendsEachCallAndParsesTheAnswerErrorsAndUnknownMethodsThrow()
        {
            using var scene = new FeedbackScene();
            var api = FeedbackScene.Api;
            // Login needs the check string that GlobalFunctions builds from the same user id.
            var account = api.Login(new LoginRequestDtoPu(scene.Me, "uuid", GlobalFunctions.GenerateCheckString(scene.Me), "Ann"));
            int bug = scene.NewReport(scene.Me, "Cars stop at the crossing");
            // The type argument 1 makes this a feature request, which is why it is listed by
            // GetMostCommonFeatureRequests and not as a common report.
            int feature = scene.NewReport(scene.Me, "More buses", 1);
            // This report data from the user is what makes userHasVoted true for the bug below;
            // the feature has no such row.
            int data = api.NewReportData(new ReportDataDtoPu(bug, scene.Me, FeedbackScene.System()));
            api.AddComment(new AddCommentRequestDtoPu("still there", scene.Me, data));
            api.AddPlaytime(new AddPlaytimeRequestDtoPu(scene.Me, scene.Token));

            Assert.True(account.id > 0);
            Assert.Equal(new[] { "still there" }, scene.Store.Comments(data));
            Assert.Equal(1, scene.Store.Playtime(scene.Me, scene.Token));
            var common = Assert.Single(api.GetMostCommonReports(scene.Token, "1.0", scene.Me, "en"));
            Assert.Equal((bug, "Cars stop at the crossing", true), (common.id, common.title, common.userHasVoted));
            Assert.Equal(feature, Assert.Single(api.GetMostCommonFeatureRequests(scene.Token, "1.0", scene.Me, "en")).id);
            // The query "cars / crossing?" still finds the bug despite the slash and question
            // mark.
            Assert.Equal(bug, Assert.Single(api.GetSimilarReports(scene.Token, "cars / crossing?", "1.0", scene.Me, "en", 0)).id);
            // RemoveVote takes report data with null system info and clears the vote. GetMyReports
            // then lists both reports, feature first, and neither is voted.
            api.RemoveVote(new ReportDataDtoPu(bug, scene.Me, null));
            Assert.Equal(new[] { (feature, false), (bug, false) },
                api.GetMyReports(scene.Token, "1.0", scene.Me, "en").Select(r => (r.id, r.userHasVoted)));
            // State 2 with fixed version 1.0 puts the bug into the changelog that the user on 1.0
            // is shown.
            scene.Store.SetState(bug, 2, fixedGameVersion: "1.0");
            Assert.Equal(bug, Assert.Single(api.GetUserChangelogReports(scene.Token, "1.0", scene.Me, "en")).id);

            // Commenting on report data as another user is refused, and the refusal reaches the
            // caller as a plain Exception whose message contains Forbidden.
            var error = Assert.Throws<Exception>(() => api.AddComment(new AddCommentRequestDtoPu("mine now", "someone else", data)));
            Assert.Contains("Forbidden", error.Message);
            // A "get" call to login is not a known method, so SendRequest throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => api.SendRequest<object>("login", "get"));
        }

        [Fact]
        public void InitLogsInOnceThenSendsOnePlaytimeMinuteEachMinute()
        {
            using var scene = new FeedbackScene();
            // 118 frames of 0.5 s, 59 s in all, still leave the manager without an account.
            scene.City.Frames(118, 0.5f);
            Assert.Null(NordeDexManager.Account);

            // The first minute brings both the login and the first playtime minute.
            scene.Until(() => scene.Store.Playtime(scene.Me, scene.Token) == 1, 0.5f);
            var account = NordeDexManager.Account;
            Assert.NotNull(account);
            // Fifty more seconds add nothing. The second minute adds the second entry, and the
            // same account object is kept rather than replaced.
            scene.City.Frames(100, 0.5f);
            Assert.Equal(1, scene.Store.Playtime(scene.Me, scene.Token));
            scene.Until(() => scene.Store.Playtime(scene.Me, scene.Token) == 2, 0.5f);
            Assert.Same(account, NordeDexManager.Account);
        }

        [Fact]
        public void SendingABugUploadsScreenshotSavegameAndLogsThenReportsSuccessAFailedReportDataReportsFailure()
        {
            using var scene = new FeedbackScene();
            // Each log file is written only if missing, so the upload always has a logfile and a
            // prevlogfile to attach.
            foreach (var log in new[] { "Player.log", "Player-prev.log" })
            {
                var path = Path.Join(Application.persistentDataPath, log);
                if (!File.Exists(path))
                    File.WriteAllText(path, log + " of an earlier run");
            }
            var save = Path.Join(SaveGameManager.Instance.SaveGamePath, "reportSavegame.savegame");
            // The save hook writes the savegame and a metafile; the upload must delete the
            // savegame afterwards, as asserted below.
            NordeDexManager.onSaveGame = () => WriteSave(save);
            bool succeeded = false, failed = false;
            NordeDexManager.onReportUploadSuccessful += () => succeeded = true;
            NordeDexManager.onFailedToSendReport += () => failed = true;
            var progress = new ProgressBarUIToolkit();

            // The screenshot is captured on the dispatcher before the report is sent, and it must
            // match the screen size.
            UnityMainThreadDispatcher.Instance().StartCoroutine(NordeDexManager.CaptureScreenshot());
            NordeDexManager.SendReport("Bus stuck", "At the depot", progress, 0);
            scene.Until(() => succeeded);

            Assert.Equal(100f, progress.Value);
            int report = Assert.Single(FeedbackScene.Api.GetMyReports(scene.Token, "1.0", scene.Me, "en")).id;
            int data = Assert.Single(scene.Store.Rows(report)).Id;
            var files = scene.Store.Files(report);
            // The files are sorted by type and then by row id. Each file hangs on the single
            // report data row, except one screenshot stored with ReportDataId 0.
            Assert.Equal(new[] { ("logfile", data), ("prevlogfile", data), ("savegame", data), ("screenshot", 0), ("screenshot", data) },
                files.Select(f => (f.Type, f.ReportDataId)).OrderBy(f => f.Type).ThenBy(f => f.ReportDataId));
            var screenshot = new Texture2D(1, 1);
            Assert.True(screenshot.LoadImage(files.First(f => f.Type == "screenshot").File.Bytes));
            Assert.Equal((Screen.width, Screen.height), (screenshot.width, screenshot.height));
            Assert.Equal("a savegame", System.Text.Encoding.UTF8.GetString(files.Single(f => f.Type == "savegame").File.Bytes));
            Assert.Equal(File.ReadAllBytes(Path.Join(Application.persistentDataPath, "Player.log")), files.Single(f => f.Type == "logfile").File.Bytes);
            Assert.False(File.Exists(save));
            Assert.False(failed);

            // An id 1000 past the created report names no report, so the failure callback must
            // fire.
            NordeDexManager.SendReportData(report + 1000, false, progress, 0);
            scene.Until(() => failed);
        }

        [Fact]
        public void AReportTheServerDoesNotCreateReportsFailureAndUploadsNothing()
        {
            using var scene = new FeedbackScene();
            bool failed = false;
            NordeDexManager.onFailedToSendReport += () => failed = true;
            var progress = new ProgressBarUIToolkit();

            // A title of a single space is not created by the server. The progress stays at 0 and
            // the user has no reports.
            NordeDexManager.SendReport(" ", "At the depot", progress, 0);
            scene.Until(() => failed);

            Assert.Equal(0f, progress.Value);
            Assert.Empty(FeedbackScene.Api.GetMyReports(scene.Token, "1.0", scene.Me, "en"));
        }

        /// <summary>
        /// Writes the savegame and a .metafile beside it, then yields once so that the caller's
        /// coroutine resumes on a later frame.
        /// </summary>
        private static IEnumerator WriteSave(string path)
        {
            File.WriteAllText(path, "a savegame");
            File.WriteAllText(Path.ChangeExtension(path, ".metafile"), "its meta");
            yield return null;
        }

        [Fact]
        public void StateTextAndColourFollowStateTypeAndVotes()
        {
            using var scene = new FeedbackScene();
            // Each tuple holds the title, type, state and voter count. The first voter is the user
            // and the rest are voter1 and upward.
            var reports = new[] { ("open", 0, 0, 1), ("confirmed", 0, 4, 12), ("wished", 1, 0, 5), ("fixed", 0, 2, 1), ("built", 1, 2, 1), ("rejected", 0, 6, 1), ("discarded", 0, 5, 1) };
            foreach (var (title, type, state, voters) in reports)
            {
                int id = scene.NewReport(scene.Me, title, (byte)type);
                for (int v = 0; v < voters; v++)
                    FeedbackScene.Api.NewReportData(new ReportDataDtoPu(id, v == 0 ? scene.Me : "voter" + v, FeedbackScene.System()));
                scene.Store.SetState(id, (byte)state, fixedGameVersion: "1.2");
            }

            var shown = FeedbackScene.Api.GetMyReports(scene.Token, "1.0", scene.Me, "en").ToDictionary(r => r.title);
            // Type 0 shows the state wording with its colour, while type 1 uses request wording
            // for the same states, as in "multiple requests" and "implemented in".
            Assert.Equal(("Open", new Color(0.4f, 0.4f, 0.4f, 0.3f)), (shown["open"].StateText, shown["open"].StateColor));
            Assert.Equal(("confirmed by other players (10x)", new Color(1f, 0.6f, 0f, 0.4f)), (shown["confirmed"].StateText, shown["confirmed"].StateColor));
            Assert.Equal("multiple requests (5x)", shown["wished"].StateText);
            Assert.Equal(("fixed in update 1.2", new Color(0.2f, 0.8f, 0.3f, 0.4f)), (shown["fixed"].StateText, shown["fixed"].StateColor));
            Assert.Equal("implemented in 1.2", shown["built"].StateText);
            Assert.Equal(("rejected by the developers", new Color(0.8f, 0.3f, 0.3f, 0.4f)), (shown["rejected"].StateText, shown["rejected"].StateColor));
            // State 5 shows empty text in black.
            Assert.Equal(("", Color.black), (shown["discarded"].StateText, shown["discarded"].StateColor));
        }
    }
}
