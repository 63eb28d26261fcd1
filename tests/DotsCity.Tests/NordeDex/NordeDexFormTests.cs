/*
 * Drives the feedback form end to end through a FeedbackScene. Each test seeds reports into the
 * scene's store and opens the form with Open, the way the feedback key does. It then clicks UI
 * elements by name and uses scene.Until to wait for the list or wizard step to change. Tabs filter
 * the common-issues list by report type or by author, and a three-step wizard lists similar
 * reports before it submits. Vote buttons on list items write rows, files and comments into the
 * store. List refreshes finish later than the click that starts them, so the tests wait on a
 * condition rather than asserting right after a click.
 */
using System.Linq;
using NordeDexWebservice.Responses.Requests;
using UnityEngine.UIElements;
using Xunit;
using static DotsCity.Tests.NordeDex.FeedbackScene;

namespace DotsCity.Tests.NordeDex
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these never overlap with other
    /// PlayerLoop tests that use the same player loop or NordeDexManager's static calls.
    /// </summary>
    [Collection("PlayerLoop")]
    public class NordeDexFormTests
    {
        // As the game's feedback key: the screenshot is taken, then the form shown.
        private static void Open(FeedbackScene scene, params string[] titles)
        {
            UnityMainThreadDispatcher.Instance().StartCoroutine(NordeDexManager.CaptureScreenshot());
            NordeDexManager.Show();
            // Both title lists are sorted before they are compared, so callers may pass titles in
            // any order: ("Lights flicker", "Cars honk") matches a list in either order.
            scene.Until(() => scene.FormShown && Titles(scene.Q("common-issues-scrollview")).OrderBy(t => t).SequenceEqual(titles.OrderBy(t => t)));
        }

        [Fact]
        public void FormLogsInAndListsReportsPerTabHidingTheTextFieldsOnMyReportsAndForFeedbackModeTwo()
        {
            // Two reports come from another user and one from Me. The trailing 1 on "Night mode"
            // keeps it out of the default tab, which lists only the other two, and puts it in the
            // feature tab.
            using var scene = new FeedbackScene();
            scene.NewReport("other", "Lights flicker");
            scene.NewReport("other", "Night mode", 1);
            scene.NewReport(scene.Me, "Cars honk");
            var list = scene.Q("common-issues-scrollview");

            Open(scene, "Cars honk", "Lights flicker");
            Assert.True(Shown(scene.Q("summary-textfield")) && Shown(scene.Q("buttons-step1-container")));
            Click(scene.Q("feedback-type-feature"));
            scene.Until(() => Titles(list).SequenceEqual(new[] { "Night mode" }));
            Assert.True(Shown(scene.Q("summary-textfield")));
            // The My reports tab lists only Me's report and hides the summary field, the step-1
            // buttons and the subheader.
            Click(scene.Q("feedback-type-my-reports"));
            scene.Until(() => Titles(list).SequenceEqual(new[] { "Cars honk" }));
            Assert.False(Shown(scene.Q("summary-textfield")) || Shown(scene.Q("buttons-step1-container")) || Shown(scene.Q("label-subheader")));

            Click(scene.Q("close"));
            // After the form closes, feedback mode 2 is set for Me. On reopening, the default tab
            // lists only Me's report, and the bug tab lists both bug reports with the text fields
            // hidden. Another user's item then shows no had-problem button.
            scene.Store.SetFeedbackMode(scene.Me, 2);
            Open(scene, "Cars honk");
            Click(scene.Q("feedback-type-bug"));
            scene.Until(() => Titles(list).Count == 2);
            Assert.False(Shown(scene.Q("summary-textfield")) || Shown(scene.Q("buttons-step1-container")));
            Assert.False(Shown(Item(list, "Lights flicker").Q("btn-hadproblem")));
        }

        [Fact]
        public void OfTwoTabsClickedInOneFrameOnlyTheLastOneFillsTheList()
        {
            using var scene = new FeedbackScene();
            scene.NewReport("other", "Night mode", 1);
            scene.NewReport(scene.Me, "Cars honk");
            var list = scene.Q("common-issues-scrollview");
            Open(scene, "Cars honk");

            // Both tab clicks land with no frame between them. After the my-reports list appears,
            // the sleep and three extra frames give any late response for the feature tab time to
            // arrive. The final assert shows that the list still holds only the last tab's result.
            Click(scene.Q("feedback-type-feature"));
            Click(scene.Q("feedback-type-my-reports"));
            scene.Until(() => Titles(list).Contains("Cars honk"));
            System.Threading.Thread.Sleep(300);
            scene.City.Frames(3);

            Assert.Equal(new[] { "Cars honk" }, Titles(list));
        }

        [Fact]
        public void WizardStopsOnEmptyInputListsSimilarReportsAndSubmitShowsTheThankYou()
        {
            using var scene = new FeedbackScene();
            scene.NewReport("other", "Traffic lights stay red");
            Open(scene, "Traffic lights stay red");
            var summary = scene.Q<TextField>("summary-textfield");

            // Next with an empty summary leaves the wizard on step 1.
            Click(scene.Q("btn-next"));
            scene.City.Frames(2);
            Assert.True(Shown(scene.Q("step-1")) && !Shown(scene.Q("step-2")) && !Shown(scene.Q("step-3")));
            // With this summary, step 2 appears and lists the existing "Traffic lights stay red"
            // as a similar report.
            summary.value = "red lights";
            Click(scene.Q("btn-next"));
            scene.Until(() => Shown(scene.Q("step-2")) && Titles(scene.Q("found-issues-scrollview")).SequenceEqual(new[] { "Traffic lights stay red" }));
            Assert.False(Shown(scene.Q("step-1")) || Shown(scene.Q("step-3")));

            Click(scene.Q("btn-cancel2"));
            Assert.True(Shown(scene.Q("step-1")) && !Shown(scene.Q("step-2")));
            // A summary with no similar report goes straight on to step 3, and the summary text is
            // copied into the title field.
            summary.value = "zeppelins";
            Click(scene.Q("btn-next"));
            scene.Until(() => Shown(scene.Q("step-3")));
            var title = scene.Q<TextField>("title-textfield");
            Assert.Equal("zeppelins", title.value);
            // Submit is tried first with an empty title and then with an empty description. Both
            // times the wizard stays on step 3 and no progress bar is shown.
            title.value = "";
            Click(scene.Q("btn-submit"));
            title.value = "Zeppelins cannot land";
            Click(scene.Q("btn-submit"));
            Assert.True(Shown(scene.Q("step-3")) && !Shown(scene.Q("submit-progress")));
            scene.Q<TextField>("description-textfield").value = "No mast anywhere";
            Click(scene.Q("btn-submit"));
            scene.Until(() => Shown(scene.Q("feedback-success")));

            Assert.Equal("Your feedback has been successfully uploaded. Thank you very much!", scene.Q<Label>("feedback-status-label").text);
            // The report reached the API with the title and description entered and type 0.
            var sent = Assert.Single(Api.GetMyReports(scene.Token, "1.0", scene.Me, "en"));
            Assert.Equal(("Zeppelins cannot land", "No mast anywhere", (byte)0), (sent.title, sent.description, sent.type));
        }

        [Fact]
        public void VotingWithAndWithoutAttachmentsRemovingAVoteAndCommenting()
        {
            using var scene = new FeedbackScene();
            int walls = scene.NewReport("other", "Walkers pass walls");
            int horns = scene.NewReport("other", "Horns too loud");
            var list = scene.Q("common-issues-scrollview");
            Open(scene, "Horns too loud", "Walkers pass walls");

            // Have-problem on another user's report adds exactly one data row with a screenshot
            // file linked to it. The success view then stores a comment against that row.
            Click(Item(list, "Walkers pass walls").Q("btn-haveproblem"));
            scene.Until(() => Shown(scene.Q("feedback-success")));
            int data = Assert.Single(scene.Store.Rows(walls)).Id;
            Assert.Contains(scene.Store.Files(walls), f => f.Type == "screenshot" && f.ReportDataId == data);
            scene.Q<TextField>("comment-textfield").value = "Only at night";
            Click(scene.Q("btn-submit-comment"));
            scene.Until(() => scene.Store.Comments(data).Count == 1);
            Assert.Equal("Only at night", scene.Store.Comments(data)[0]);

            // After the vote, Back shows a list holding only the voted report, while the bug tab
            // still lists both reports.
            Click(scene.Q("back-link"));
            scene.Until(() => Titles(list).SequenceEqual(new[] { "Walkers pass walls" }));
            Click(scene.Q("feedback-type-bug"));
            scene.Until(() => Titles(list).Count == 2);
            // Had-problem records a row for the second report, and no file is attached this time.
            Click(Item(list, "Horns too loud").Q("btn-hadproblem"));
            scene.Until(() => scene.Store.Rows(horns).Count == 1 && Shown(scene.Q("feedback-success")));
            Assert.Empty(scene.Store.Files(horns));

            Click(scene.Q("back-link"));
            scene.Until(() => Titles(list).Count == 2);
            // Pressing had-problem again on the report already voted on marks its row VoteRemoved
            // and drops that report from the list.
            Click(Item(list, "Walkers pass walls").Q("btn-hadproblem"));
            scene.Until(() => Titles(list).SequenceEqual(new[] { "Horns too loud" }));
            Assert.True(scene.Store.Rows(walls).Single().VoteRemoved);
        }

        [Fact]
        public void ItemExpandsDownloadsItsScreenshotOnceAndCollapsesTheOthers()
        {
            using var scene = new FeedbackScene();
            int sent = 0;
            // Upload callbacks are counted so that each SendReport finishes before the next one
            // starts; the second wait expects a count of 2.
            NordeDexManager.onReportUploadSuccessful += () => sent++;
            UnityMainThreadDispatcher.Instance().StartCoroutine(NordeDexManager.CaptureScreenshot());
            foreach (var title in new[] { "First jam", "Second jam" })
            {
                NordeDexManager.SendReport(title, "Cars queue", new ProgressBarUIToolkit(), 0);
                scene.Until(() => sent == (title == "First jam" ? 1 : 2));
            }
            var list = scene.Q("common-issues-scrollview");
            Open(scene, "First jam", "Second jam");
            var first = Item(list, "First jam").Q("issue-item");
            var second = Item(list, "Second jam").Q("issue-item");
            var shot = first.Q("issue-item__screenshot");

            Click(first);
            // A screenshot counts as loaded once the background image differs from one built from
            // a null texture.
            scene.Until(() => shot.style.backgroundImage.value != Background.FromTexture2D(null));
            var image = shot.style.backgroundImage.value;
            Click(second);
            scene.Until(() => second.Q("issue-item__screenshot").style.backgroundImage.value != Background.FromTexture2D(null));
            // Expanding one item collapses the other.
            Assert.True(second.ClassListContains("expanded") && !first.ClassListContains("expanded"));
            // The first item is expanded again, and the sleep and extra frames leave time for any
            // second download to finish. The image must still be the one loaded the first time.
            Click(first);
            scene.City.Frames(3);
            System.Threading.Thread.Sleep(300);
            scene.City.Frames(3);
            Assert.True(first.ClassListContains("expanded") && !second.ClassListContains("expanded"));
            Assert.Equal(image, shot.style.backgroundImage.value);
        }
    }
}
