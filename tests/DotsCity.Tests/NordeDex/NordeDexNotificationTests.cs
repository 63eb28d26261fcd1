/*
 * Checks the changelog notification. Two reports by Me are seeded, and one of them is set to state
 * 2 with fixed version "1.0". GetUserChangelogReports returns only that report, and the list shows
 * it. ShowForm opens the notification and sets GlobalState.FeedbackFormOpened, and the close
 * button clears that flag again.
 */
using System.Linq;
using UnityEngine.UIElements;
using Xunit;
using static DotsCity.Tests.NordeDex.FeedbackScene;

namespace DotsCity.Tests.NordeDex
{
    [Collection("PlayerLoop")]
    public class NordeDexNotificationTests
    {
        [Fact]
        public void ChangelogListsTheGivenReportsWithTheirButtonsHidden()
        {
            using var scene = new FeedbackScene();
            int fixedBug = scene.NewReport(scene.Me, "Trams derail");
            scene.NewReport(scene.Me, "Trains too slow");
            scene.Store.SetState(fixedBug, 2, fixedGameVersion: "1.0");
            var root = scene.Notification.GetComponent<UIDocument>().rootVisualElement;
            var list = root.Q<ScrollView>("scrollview");

            GlobalUIController.ShowForm(typeof(NordeDexNotification));
            scene.Notification.UpdateList(Api.GetUserChangelogReports(scene.Token, "1.0", scene.Me, "en"));
            scene.Until(() => Titles(list).SequenceEqual(new[] { "Trams derail" }) && list.visible && Shown(list));

            Assert.True(Shown(root.Children().First()) && GlobalState.FeedbackFormOpened);
            var item = Item(list, "Trams derail");
            // Changelog items hide both vote buttons, and the list keeps its loading-spinner
            // element.
            Assert.False(Shown(item.Q("btn-haveproblem")) || Shown(item.Q("btn-hadproblem")));
            Assert.NotNull(list.Q("loading-spinner"));
            Click(root.Q("close"));
            Assert.False(Shown(root.Children().First()) || GlobalState.FeedbackFormOpened);
        }
    }
}
