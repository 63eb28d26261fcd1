/*
 * Drives a UI Toolkit panel that lists the player's earlier reports as pooled issue items in a
 * scroll view, with a close button and a link to the Steam review page. Show and Hide toggle the
 * container's visible class together with GlobalState.FeedbackFormOpened. UpdateList rebuilds the
 * list from the reports it is given. Expanding one item collapses the others and scrolls to it.
 */
using System.Collections.Generic;
using System.Linq;
using Beebyte.Obfuscator;
using NordeDexWebservice.Responses.Requests;
using UnityEngine.UIElements;

[Skip]
public class NordeDexNotification : FormWithPool<NordeDexIssueItem>
{
    private ScrollView _scrollView;
    private VisualElement _feedbackNotificationContainter;
    private VisualElement _closeButton;
    private Button _steamReviewButton;
    private VisualElement _loadingSpinner;

    /// <summary>
    /// Q returns null when no element has the given name, so these names must match the form's
    /// elements.
    /// </summary>
    protected override void InitVisualElements()
    {
        DisablePool();
        _scrollView = form.Q<ScrollView>("scrollview");
        _feedbackNotificationContainter = form.Q<VisualElement>("feedback-notification-container");
        _closeButton = form.Q<VisualElement>("close");
        _steamReviewButton = form.Q<Button>("steam-review-button");
        _loadingSpinner = form.Q<VisualElement>("loading-spinner");
    }

    protected override void InitListeners()
    {
        _closeButton.RegisterCallback<ClickEvent>(_ => Hide());

        _steamReviewButton.RegisterCallback<ClickEvent>(_ => SteamManager.Instance.OpenSteamReviewPage());
    }

    protected override void InitManagers()
    {
    }

    public override void Show(object dataSource = null, string[] args = null)
    {
        base.Show(dataSource, args);

        GlobalState.FeedbackFormOpened = true;

        _feedbackNotificationContainter?.AddToClassList("visible");
    }

    public override void Hide()
    {
        GlobalState.FeedbackFormOpened = false;
        base.Hide();
        _feedbackNotificationContainter.RemoveFromClassList("visible");
    }

    /// <summary>
    /// Current items go back to the pool before Clear, so Get can reuse them. The spinner is added
    /// first and stays above the items. The view is hidden now and shown again by callbacks
    /// scheduled at least 1 ms later.
    /// </summary>
    public void UpdateList(List<ReportUserInfoDtoPu> reports)
    {
        Release(_scrollView);
        _scrollView.Clear();

        _scrollView.Add(_loadingSpinner);

        StartCoroutine(GlobalUIController.Instance.RotateSpinner(_loadingSpinner));

        foreach (var report in reports)
        {
            var issueItem = Get(report);
            _scrollView.Add(issueItem);
            AddIssueItemListeners(issueItem, report);
            issueItem.HideButtons();
        }

        _scrollView.visible = false;

        _scrollView.schedule.Execute(() => { _scrollView.visible = true; })
            .ExecuteLater(1);

        GlobalUIController.Hide(_scrollView);

        _scrollView.schedule.Execute(() =>
        {
            GlobalUIController.Show(_scrollView);
            _scrollView.MarkDirtyRepaint();
        }).ExecuteLater(1);

        _feedbackNotificationContainter.MarkDirtyRepaint();

        _scrollView.contentContainer.MarkDirtyRepaint();
        _scrollView.MarkDirtyRepaint();
    }

    private void OnIssueSelected(ReportUserInfoDtoPu report, NordeDexIssueItem issueItem)
    {
        ScrollToElement(issueItem);
    }

    private void AddIssueItemListeners(NordeDexIssueItem issueItem, ReportUserInfoDtoPu report)
    {
        issueItem.OnClick = (dto) => OnIssueSelected(dto, issueItem);

        issueItem.onExpanded += OnExpanded;
    }

    private void OnExpanded(NordeDexIssueItem element)
    {
        // Only direct children of the scroll view are checked, which is where UpdateList adds the
        // items.
        foreach (var issueItem in _scrollView.Children().OfType<NordeDexIssueItem>().Where(issueItem =>
                     issueItem != element))
            issueItem.Collapse();

        ScrollToElement(element);
    }

    /// <summary>
    /// ScrollTo is called only for an element that is still listed, for example not for one removed
    /// by a later UpdateList.
    /// </summary>
    private void ScrollToElement(NordeDexIssueItem element)
    {
        if (_scrollView.Children().Contains(element))
            _scrollView.ScrollTo(element);
    }
}
