/*
 * Shows one feedback report as a collapsible list entry built from a UXML asset, with vote buttons
 * whose visibility and labels depend on the tab it appears in and on the report's type, state and
 * the user's voting status. OnLoadDone reads _parentTab and _hideButtons once, so
 * SetFeedbackFormTab and HideButtons must be called before loading finishes. Clicking the entry
 * toggles an "expanded" class and, when needed, starts a coroutine that downloads the report's
 * screenshot as a background image. Button clicks leave the item only through the onSendReport and
 * onRemoveVote callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Beebyte.Obfuscator;
using Newtonsoft.Json;
using NordeDex;
using NordeDexWebservice.Enums;
using NordeDexWebservice.Responses.Requests;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

[UxmlElement]
[Skip]
public partial class NordeDexIssueItem : Element<ReportUserInfoDtoPu>
{
    private VisualElement _screenshotContainer;
    private VisualElement _parentContainer;
    private VisualElement _collapseToggle;
    private VisualElement _haveProblemButton;
    private Label _haveProblemText;
    private VisualElement _devCommentContainer;
    private Button _hadProblemButton;
    private Label _devCommentLabel;
    private NordeDexForm.FeedbackFormTab _parentTab;
    private bool _hideButtons = false;
    /// <summary>
    /// The first argument is true from the have-problem button and false from the had-problem
    /// button; the second is false or dataSource.userHasVoted, marking a comment-only submission.
    /// </summary>
    public Action<bool, bool>                 onSendReport;
    public Action<NordeDexIssueItem>         onExpanded;
    public Action                             onRemoveVote;
    public override string                    AddressablePath => "NordeDexIssueItem.uxml";

    public NordeDexIssueItem() : base(null, true)
    {
    }

    public NordeDexIssueItem(ReportUserInfoDtoPu dataSource) : base(dataSource, true)
    {
    }
    
    protected override void OnLoadDone(UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<VisualTreeAsset> visualTreeAsset)
    {
	    base.OnLoadDone(visualTreeAsset);

	    _parentContainer         = container.Q<VisualElement>("issue-item");
	    _screenshotContainer     = container.Q<VisualElement>("issue-item__screenshot");
	    _collapseToggle          = container.Q<VisualElement>("collapse-toggle");
	    _haveProblemButton       = container.Q<VisualElement>("btn-haveproblem");
	    _hadProblemButton        = container.Q<Button>("btn-hadproblem");
	    _devCommentLabel         = container.Q<Label>("issue-item__devcomment-label");
	    _devCommentContainer     = container.Q<VisualElement>("developer-note");
	    _haveProblemText         = container.Q<Label>("btn-haveproblem-text");
	    
	    _parentContainer.RegisterCallback<ClickEvent>(OnIssueSelected);
	    _haveProblemButton.RegisterCallback<ClickEvent>((evt) =>
	                                                    {
		                                                    SendReportData(true, false);
	                                                    });
	    _hadProblemButton.RegisterCallback<ClickEvent>((evt) =>
	                                                   {
		                                                   if (_parentTab == NordeDexForm.FeedbackFormTab
			                                                       .MyReports &&
		                                                       dataSource.type == FeedbackType.Bug)
		                                                   {
			                                                   onRemoveVote?.Invoke();
		                                                   }
		                                                   else
		                                                   {
			                                                   SendReportData(false, dataSource.userHasVoted);
		                                                   }
	                                                   });
	    // Each load starts collapsed with an empty screenshot; OnIssueSelected tests that empty
	    // background to decide whether to download.
	    Collapse();
	    _screenshotContainer.style.backgroundImage = new StyleBackground((Texture2D)null);
	    _haveProblemText.text                      = LocaManager.GetNordeDex(dataSource.userHasVoted ? "I have the same problem again" : "I currently have this problem too");
	    switch (_parentTab)
	    {
		    case NordeDexForm.FeedbackFormTab.Bug:
			    GlobalUIController.SetVisible(_haveProblemButton, dataSource.moreVotesOfThisUserPossible);
			    GlobalUIController.SetVisible(_hadProblemButton, dataSource.moreVotesOfThisUserPossible);
			    _hadProblemButton.text = LocaManager.GetNordeDex(dataSource.userHasVoted ? "I would like to add a comment" : "I recently had this problem too");

			    break;
		    case NordeDexForm.FeedbackFormTab.Feature:
			    GlobalUIController.Hide(_haveProblemButton);
			    GlobalUIController.SetVisible(_hadProblemButton, dataSource.moreVotesOfThisUserPossible);
			    _hadProblemButton.text = LocaManager.GetNordeDex( dataSource.userHasVoted ? "I would like to add a comment" :"I would also like to suggest this feature");
			    break;
		    case NordeDexForm.FeedbackFormTab.MyReports:
			    // Discarded reports show neither button here, and only bugs get the have-problem
			    // button.
			    GlobalUIController.SetVisible(_haveProblemButton, dataSource.type == FeedbackType.Bug && dataSource.state != FeedbackState.Discarded);
			    GlobalUIController.SetVisible(_hadProblemButton, dataSource.state != FeedbackState.Discarded && dataSource.moreVotesOfThisUserPossible);
			    _hadProblemButton.text = LocaManager.GetNordeDex(dataSource.type == FeedbackType.Bug ? "I no longer have the problem" : "I would like to add a comment");
			    break;
	    }
	    // Runs after the switch so it overrides its visibility: feedbackMode 2 hides both buttons
	    // outside My Reports, and HideButtons hides them in every tab.
	    if (((NordeDexManager.Account != null && NordeDexManager.Account.feedbackMode == 2) && _parentTab != NordeDexForm.FeedbackFormTab.MyReports) || _hideButtons)
	    {
		    GlobalUIController.Hide(_haveProblemButton);
		    GlobalUIController.Hide(_hadProblemButton);
	    }
	    UpdateDevContainerVisibility();
	    // The comment text is set regardless of visibility; UpdateDevContainerVisibility decides
	    // whether it shows.
	    _devCommentLabel.text = dataSource.devComment;
    }

    private void OnIssueSelected(ClickEvent evt)
    {
	    if (dataSource != null)
	    {
		    _parentContainer.ToggleInClassList("expanded");
		    // A download starts when the click expanded the entry and its background has no
		    // keyword, or when the background is still the empty texture; otherwise onExpanded
		    // fires at once and the current image is kept.
		    if ((_parentContainer.ClassListContains("expanded") &&
		         _screenshotContainer.style.backgroundImage.keyword == StyleKeyword.None) ||
		        _screenshotContainer.style.backgroundImage.value == Background.FromTexture2D(null))
		    {
			    // The screenshot is requested by report id and the current user's id as query
			    // parameters.
			    var url = NordeDexHost.Resolve("https://feedback-service.example:8545/NordeDex/getScreenshot?reportId=") + dataSource.id +
			              "&userId=" + NordeDexManager.SteamId;
			    
			    // The coroutine runs on the dispatcher's component because this element cannot
			    // start coroutines itself.
			    UnityMainThreadDispatcher.Instance().StartCoroutine(LoadScreenshotBackground(url));
		    }
		    else
		    {
			    onExpanded?.Invoke(this);
		    }

		    // Dev note visibility depends on the expanded class, so it must be refreshed after
		    // every toggle.
		    UpdateDevContainerVisibility();
	    }
    }

    private void UpdateDevContainerVisibility()
    {
	    // Shown only for a non-empty comment, and either while expanded or always in My Reports,
	    // where it stays visible when collapsed.
	    GlobalUIController.SetVisible(_devCommentContainer, dataSource.devComment.Length > 0 && ( _parentContainer.ClassListContains("expanded") || _parentTab == NordeDexForm.FeedbackFormTab.MyReports));
    }

    private IEnumerator LoadScreenshotBackground(string url)
    {
	    // Waits one frame, then notifies the host and clears the previous image so nothing stale
	    // shows during the download.
	    yield return null;
	    onExpanded?.Invoke(this);
	    _screenshotContainer.style.backgroundImage = new StyleBackground((Texture2D)null);
	    
	    // UnityWebRequest erstellen
	    using UnityWebRequest webRequest = UnityWebRequestTexture.GetTexture(url);
	    yield return webRequest.SendWebRequest();

	    // On failure the screenshot area is hidden entirely instead of left blank.
	    if (webRequest.result != UnityWebRequest.Result.Success)
	    {
		    Debug.LogError($"Screenshot konnte nicht geladen werden: {webRequest.error}");
		    GlobalUIController.Hide(_screenshotContainer);
	    }
	    else
	    {
		    // Screenshot holen
		    Texture2D screenshotTexture = DownloadHandlerTexture.GetContent(webRequest);
		    _screenshotContainer.style.backgroundImage = new StyleBackground(screenshotTexture);
	    }
    }

    private void SendReportData(bool currentProblem, bool onlyAddComment)
    {
	    onSendReport?.Invoke(currentProblem, onlyAddComment);
    }

    /// <summary>
    /// Removes the expanded class without touching the screenshot, so reopening reuses a loaded
    /// image.
    /// </summary>
    public void Collapse()
    {
	    _parentContainer.RemoveFromClassList("expanded");
	    UpdateDevContainerVisibility();
    }

    public void SetFeedbackFormTab(NordeDexForm.FeedbackFormTab parentTab)
    {
	    _parentTab = parentTab;
    }

    /// <summary>
    /// Buttons stay visible but stop reacting to clicks.
    /// </summary>
    public void Disable()
    {
	    _haveProblemButton.SetEnabled(false);
	    _hadProblemButton.SetEnabled(false);
    }

    public void HideButtons()
    {
	    // Only sets the flag; it has an effect only if set before OnLoadDone runs.
	    _hideButtons = true;
    }
}
