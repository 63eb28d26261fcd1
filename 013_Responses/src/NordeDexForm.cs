/*
 * Drives a three-step feedback dialog built with UI Toolkit. Step 1 takes a short summary and
 * lists common reports or the player's own reports, depending on the tab. Step 2 lists server
 * reports similar to that summary, and step 3 collects a title and description for a new report.
 * Show logs the player in on a worker thread and opens the form only afterwards. Every server call
 * runs on its own thread and hands UI work back through UnityMainThreadDispatcher. _currentTab,
 * _reportDataId and _onlyAddComment are shared between the click handlers and the manager's upload
 * events, so each submit path sets them before those events fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Beebyte.Obfuscator;
using NordeDexWebservice.Enums;
using NordeDexWebservice.Responses.Requests;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Profiling;

[Skip]
public class NordeDexForm : FormWithPool<NordeDexIssueItem>
{
    /// <summary>
    /// Bug and Feature both offer the new-report flow. MyReports only lists reports, and
    /// UpdateTextfieldVisibility hides the summary field and the step-1 buttons on that tab.
    /// </summary>
    [Skip]
    public enum FeedbackFormTab
    {
        Bug,
        Feature,
        MyReports
    }

    private VisualElement _closeButton;
    private Button _nextButton;
    private Button _nextButton2;
    private Button _cancelButton;
    private Button _cancelButton2;
    private Button _submitButton;
    private VisualElement _submitCommentButton;
    private VisualElement _step1Container;
    private VisualElement _step2Container;
    private VisualElement _step3Container;
    private VisualElement _submitContainer;
    private VisualElement _newReportPanel;
    private ScrollView _commonIssuesScrollView;
    private ScrollView _foundIssuesScrollView;
    private TextField _summaryTextField;
    private TextField _titleTextField;
    private TextField _descriptionTextField;
    private TextField _commentTextField;

    private Label _feedbackStatusLabel;

    private ProgressBarUIToolkit _progressBar;

    private VisualElement _submitSuccess;

    private VisualElement _extraCommentInputContainer;
    private Label _newReportDescriptionLabel;
    private Button _feedbackTypeBug;
    private Button _feedbackTypeFeature;
    private Button _feedbackTypeMyReports;
    private VisualElement _buttonsStep1Container;

    private Label _newReportHintsLabel;
    private Label _subheaderLabel;
    private Label _frequentlyLabel;
    private VisualElement _backLink;

    /// <summary>
    /// Starts as Bug, the first enum member, so a first SwitchTab(Bug) returns early without
    /// refetching anything.
    /// </summary>
    private FeedbackFormTab _currentTab;

    
    /// <summary>
    /// Caches each element by its name in the form's tree. The names must match the layout, because
    /// InitListeners registers callbacks on these fields without null checks.
    /// </summary>
    protected override void InitVisualElements()
    {
        DisablePool();
        _closeButton = form.Q<VisualElement>("close");
        _nextButton = form.Q<Button>("btn-next");
        _nextButton2 = form.Q<Button>("btn-next2");
        _cancelButton = form.Q<Button>("btn-cancel");
        _cancelButton2 = form.Q<Button>("btn-cancel2");
        _submitButton = form.Q<Button>("btn-submit");
        _step1Container = form.Q<VisualElement>("step-1");
        _step2Container = form.Q<VisualElement>("step-2");
        _step3Container = form.Q<VisualElement>("step-3");
        _submitContainer = form.Q<VisualElement>("submit-progress");
        _commonIssuesScrollView = form.Q<ScrollView>("common-issues-scrollview");
        _foundIssuesScrollView = form.Q<ScrollView>("found-issues-scrollview");
        _summaryTextField = form.Q<TextField>("summary-textfield");
        _titleTextField = form.Q<TextField>("title-textfield");
        _descriptionTextField = form.Q<TextField>("description-textfield");

        _feedbackStatusLabel = form.Q<Label>("feedback-status-label");

        _newReportPanel = form.Q<VisualElement>("new-report");

        _progressBar = form.Q<ProgressBarUIToolkit>("feedback-progress");

        _submitSuccess = form.Q<VisualElement>("feedback-success");

        _extraCommentInputContainer = form.Q<VisualElement>("extra-text-input");
        _submitCommentButton = form.Q<VisualElement>("btn-submit-comment");
        _commentTextField = form.Q<TextField>("comment-textfield");

        _newReportDescriptionLabel = form.Q<Label>("new-report-description-label");
        _feedbackTypeBug = form.Q<Button>("feedback-type-bug");
        _feedbackTypeFeature = form.Q<Button>("feedback-type-feature");
        _feedbackTypeMyReports = form.Q<Button>("feedback-type-my-reports");

        _buttonsStep1Container = form.Q<VisualElement>("buttons-step1-container");

        _newReportHintsLabel = form.Q<Label>("new-report-hints-label");

        _subheaderLabel = form.Q<Label>("label-subheader");
        _backLink = form.Q<VisualElement>("back-link");
        _frequentlyLabel = form.Q<Label>("frequently-label");
    }

    protected override void InitListeners()
    {
        _closeButton.RegisterCallback<ClickEvent>(_ => Hide());

        _feedbackTypeBug.RegisterCallback<ClickEvent>(_ => SwitchTab(FeedbackFormTab.Bug));
        _feedbackTypeFeature.RegisterCallback<ClickEvent>(_ => SwitchTab(FeedbackFormTab.Feature));
        _feedbackTypeMyReports.RegisterCallback<ClickEvent>(_ => SwitchTab(FeedbackFormTab.MyReports));

        _cancelButton.RegisterCallback<ClickEvent>(_ => Hide());
        // The second cancel button returns to step 1 instead of closing the form, so the typed
        // summary is kept.
        _cancelButton2.RegisterCallback<ClickEvent>(_ => BackToStep1());

        // Passing false marks a pointer click, so an empty summary gets focus back before
        // GoToStep2 returns.
        _nextButton.RegisterCallback<ClickEvent>(_ => GoToStep2(false));
        _nextButton2.RegisterCallback<ClickEvent>(_ => GoToStep3());
        _submitButton.RegisterCallback<ClickEvent>(_ => SubmitReport());
        _submitCommentButton.RegisterCallback<ClickEvent>(_ => SubmitComment());

        _newReportPanel.RegisterCallback<ClickEvent>(_ =>
        {
            SelectNewReportPanel();
            GlobalActions.onPlayButtonClickSound?.Invoke();
        });

        // For a new report, this shows the thank-you text and the success panel. When only a
        // comment is being added to an existing report, the label stays as ShowSubmitContainer
        // left it and the success panel stays hidden, because SubmitComment shows both after its
        // own request succeeds.
        NordeDexManager.onReportUploadSuccessful += () =>
        {
            if (!_onlyAddComment)
            {
                _feedbackStatusLabel.text = LocaManager.GetNordeDex("Your feedback has been successfully uploaded. Thank you very much!");
            }

            GlobalUIController.Hide(_progressBar);
            GlobalUIController.SetVisible(_submitSuccess, !_onlyAddComment);
            GlobalUIController.Show(_backLink);
        };

        // A comment can only be attached once the manager reports the id of the uploaded report
        // data. The comment controls are enabled here, and SubmitComment sends this stored id.
        NordeDexManager.onReportDataIdReceived += reportDataId =>
        {
            _reportDataId = reportDataId;
            _commentTextField.SetEnabled(true);
            _submitCommentButton.SetEnabled(true);
        };

        _newReportHintsLabel.RegisterCallback<ClickEvent>(_ =>
        {
            Application.OpenURL("https://studio.example/onlineshop/datenschutz");
        });

        // Returns to step 1 on the MyReports tab. If that tab is already active, SwitchTab returns
        // early and the list is not fetched again.
        _backLink.RegisterCallback<ClickEvent>(_ =>
        {
            GlobalUIController.Show(_step1Container);
            GlobalUIController.Hide(_step2Container);
            GlobalUIController.Hide(_step3Container);
            GlobalUIController.Hide(_submitContainer);
            GlobalActions.onPlayButtonClickSound?.Invoke();
            SwitchTab(FeedbackFormTab.MyReports);
        });
    }

    /// <summary>
    /// -1 means no report data id has been received yet. SubmitReport resets it to -1 before each
    /// new upload.
    /// </summary>
    private int _reportDataId = -1;

    protected override void InitManagers()
    {
    }

    /// <summary>
    /// Resets the inputs, then logs in on a worker thread. The form only becomes visible if that
    /// login succeeds.
    /// </summary>
    public override void Show(object dataSource = null, string[] args = null)
    {
        // The login request and every list query need the Steam id, so the form refuses to open
        // without it.
        if (NordeDexManager.SteamId == null)
        {
            Debug.LogError("NordeDexManager.SteamId is null. Call NordeDexManager.Init() before showing the feedback form.");
            return;
        }
        TimeManager.PauseGame(TimeManager.ContinueSoundMode.play);

        // Clearing the account first makes UpdateTextfieldVisibility just below hide the summary
        // field and step-1 buttons until login returns a new account.
        NordeDexManager.Account = null;

        _summaryTextField.value = "";
        _titleTextField.value = "";
        _descriptionTextField.value = "";
        _commentTextField.value = "";
        _frequentlyLabel.text = LocaManager.GetNordeDex("Currently frequently reported");
        UpdateSubheaderText();

        Release(_commonIssuesScrollView);
        _commonIssuesScrollView.Clear();
        UpdateTextfieldVisibility();

        // Unity's PlayerPrefs may only be used on the main thread, so both values are read here
        // and the worker thread only sees plain strings.
        string uuid = GlobalFunctions.playerPrefs.GetString("uuid");
        string username = SteamManager.Instance.GetUserName();
        new Thread(() =>
        {
            try
            {
                NordeDexManager.Account = ApiClientNordeDex.Instance.Login(new LoginRequestDtoPu(
                    NordeDexManager.SteamId, uuid, GlobalFunctions.GenerateCheckString(NordeDexManager.SteamId),
                    username));

                // The form is shown on the main thread only after login has stored the account. On
                // an exception, onNoDatabaseConnection receives the message and base.Show is never
                // called.
                UnityMainThreadDispatcher.Instance().Enqueue(() =>
                {
                    UpdateTextfieldVisibility();
                    base.Show(dataSource, args);

                    GlobalState.FeedbackFormOpened = true;

                    GlobalUIController.Show(_step1Container);
                    GlobalUIController.Hide(_step2Container);
                    GlobalUIController.Hide(_step3Container);
                    GlobalUIController.Hide(_submitContainer);
                    GlobalUIController.Hide(_submitSuccess);
                    // Puts the submit area back to its start state: the progress bar is visible at
                    // 0 and comments are blocked until a report data id arrives.
                    GlobalUIController.Show(_progressBar);
                    _submitCommentButton.SetEnabled(false);
                    _progressBar.Value = 0;

                    _newReportHintsLabel.text = LocaManager.GetNordeDex("Savegame, screenshot & logs will be sent to the developers") + ". " + LocaManager.GetNordeDex("Please note that your screenshot is also visible to other players!");
                    // Runs after the account is set, so the first list is fetched for the current
                    // tab with a logged-in account.
                    UpdateList();
                    _summaryTextField.Focus();
                });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                UnityMainThreadDispatcher.Instance().Enqueue(() =>
                {
                    NordeDexManager.onNoDatabaseConnection?.Invoke(e.Message);
                });
            }
        }).Start();
    }

    /// <summary>
    /// Undoes Show: it clears the global flag and resumes the time that Show paused.
    /// </summary>
    public override void Hide()
    {
        GlobalState.FeedbackFormOpened = false;
        base.Hide();
        TimeManager.ContinueGame();
    }

    /// <summary>
    /// Counts list fetches so that a reply can tell whether a newer fetch has started since it was
    /// requested.
    /// </summary>
    private int _listRequestId;

    /// <summary>
    /// Empties the common-issues list right away, then refills it from the server on a worker
    /// thread. Items are released to the pool before the scroll view is cleared. Example: switching
    /// Bug to Feature quickly starts requests 1 and 2. If reply 1 arrives last, its id 1 no longer
    /// equals 2, so it adds nothing.
    /// </summary>
    private void UpdateList()
    {
        int requestId = ++_listRequestId;
        Release(_commonIssuesScrollView);
        _commonIssuesScrollView.Clear();

        string language = LocaManager.GetCurrentLanguageCode();
        new Thread(() =>
        {
            List<ReportUserInfoDtoPu> reports = new List<ReportUserInfoDtoPu>();
            // _currentTab is read when the worker thread runs, not when UpdateList was called.
            switch (_currentTab)
            {
                case FeedbackFormTab.Bug:
                    reports = ApiClientNordeDex.Instance.GetMostCommonReports(NordeDexManager.ProjectToken, NordeDexManager.Version,
                        NordeDexManager.SteamId, language);
                    break;
                case FeedbackFormTab.Feature:
                    reports = ApiClientNordeDex.Instance.GetMostCommonFeatureRequests(NordeDexManager.ProjectToken, NordeDexManager.Version,
                        NordeDexManager.SteamId, language);
                    break;
                case FeedbackFormTab.MyReports:
                    reports = ApiClientNordeDex.Instance.GetMyReports(NordeDexManager.ProjectToken, NordeDexManager.Version,
                        NordeDexManager.SteamId, language);
                    break;
            }

            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                // Only the most recent fetch may fill the list.
                if (requestId != _listRequestId)
                    return;
                foreach (var report in reports)
                {
                    var item = Get(report);
                    _commonIssuesScrollView.Add(item);
                    AddIssueItemListeners(item, report);
                }
            });
        }).Start();
    }

    /// <summary>
    /// Picking an existing issue deselects the new-report panel, which disables the next button of
    /// step 2.
    /// </summary>
    private void OnIssueSelected(ReportUserInfoDtoPu report, NordeDexIssueItem issueItem)
    {
        ScrollToElement(issueItem);
        UnselectNewReportPanel();
    }

    /// <summary>
    /// Searches for reports similar to the summary and decides between step 2 and step 3. While the
    /// search runs, the next button and the new-report panel are disabled so the player cannot go
    /// on with a half-filled list.
    /// </summary>
    private void UpdateFoundIssues()
    {
        Release(_foundIssuesScrollView);
        _foundIssuesScrollView.Clear();
        _nextButton2.SetEnabled(false);
        _newReportPanel.SetEnabled(false);

        string language = LocaManager.GetCurrentLanguageCode();
        new Thread(() =>
        {
            try
            {
                // The Bug tab passes FeedbackType.Bug; any other tab passes 1.
                List<ReportUserInfoDtoPu> reports = ApiClientNordeDex.Instance.GetSimilarReports(NordeDexManager.ProjectToken,
                    _summaryTextField.value, NordeDexManager.Version,
                    NordeDexManager.SteamId, language, _currentTab == FeedbackFormTab.Bug ? FeedbackType.Bug : (byte) 1);
                UnityMainThreadDispatcher.Instance().Enqueue(() =>
                {
                    foreach (var report in reports)
                    {
                        // A failure on one item is logged, and the loop goes on with the remaining
                        // reports.
                        try
                        {
                            var item = Get(report);
                            _foundIssuesScrollView.Add(item);
                            AddIssueItemListeners(item, report);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }

                    _newReportPanel.SetEnabled(true);

                    // With no similar reports there is nothing to choose from, so the form jumps
                    // straight to step 3. Otherwise step 2 appears only now, after GoToStep2 has
                    // already hidden step 1.
                    if (reports.Count < 1)
                    {
                        GoToStep3();
                    }
                    else
                    {
                        GlobalUIController.Show(_step2Container);
                    }
                });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                UnityMainThreadDispatcher.Instance().Enqueue(() =>
                {
                    NordeDexManager.onNoDatabaseConnection?.Invoke(e.Message);
                    // GoToStep2 hid step 1 before the search, so it is shown again here; otherwise
                    // no step would be visible.
                    GlobalUIController.Show(_step1Container);
                });
            }
        }).Start();
    }

    /// <summary>
    /// Wires one pooled item to this form. The item is told the current tab, and its click, expand,
    /// send and remove-vote events are connected.
    /// </summary>
    private void AddIssueItemListeners(NordeDexIssueItem issueItem, ReportUserInfoDtoPu report)
    {
        issueItem.SetFeedbackFormTab(_currentTab);
        issueItem.OnClick = dto => OnIssueSelected(dto, issueItem);
        issueItem.onExpanded += OnExpanded;
        // Sending from an existing item uses the submit view with the comment box. _onlyAddComment
        // is set before SendReportData, so the success handler in InitListeners sees the right
        // mode.
        issueItem.onSendReport += (currentProblem, onlyAddComment) =>
        {
            ShowSubmitContainer(true);

            _onlyAddComment = onlyAddComment;

            if (_onlyAddComment)
            {
                _feedbackStatusLabel.text = "";
            }

            NordeDexManager.SendReportData(report.id, currentProblem, _progressBar, report.type);
        };

        // The item is disabled at once. On success the whole list is fetched again; on failure the
        // error is only logged and the item stays disabled.
        issueItem.onRemoveVote += () =>
        {
            issueItem.Disable();
            new Thread(() =>
            {
                try
                {
                    ApiClientNordeDex.Instance.RemoveVote(new ReportDataDtoPu(report.id,
                        NordeDexManager.SteamId, null));
                    UnityMainThreadDispatcher.Instance().Enqueue(UpdateList);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }).Start();
        };
    }

    /// <summary>
    /// Keeps at most one item expanded across both lists by collapsing every other item, then
    /// scrolls to the expanded one.
    /// </summary>
    private void OnExpanded(NordeDexIssueItem element)
    {
        foreach (var child in _foundIssuesScrollView.Children().OfType<NordeDexIssueItem>())
        {
            if (child != element)
                child.Collapse();
        }

        foreach (var child in _commonIssuesScrollView.Children().OfType<NordeDexIssueItem>())
        {
            if (child != element)
                child.Collapse();
        }

        ScrollToElement(element);
    }

    /// <summary>
    /// Checks the found-issues list first. An element in neither list causes no scrolling.
    /// </summary>
    private void ScrollToElement(NordeDexIssueItem element)
    {
        if (_foundIssuesScrollView.Children().Contains(element))
            _foundIssuesScrollView.ScrollTo(element);
        else if (_commonIssuesScrollView.Children().Contains(element))
            _commonIssuesScrollView.ScrollTo(element);
    }

    /// <summary>
    /// Both title and description must be non-empty. The first empty field gets focus and nothing
    /// is sent.
    /// </summary>
    private void SubmitReport()
    {
        if (_titleTextField.value.Length < 1)
        {
            _titleTextField.Focus();
            return;
        }

        if (_descriptionTextField.value.Length < 1)
        {
            _descriptionTextField.Focus();
            return;
        }

        ShowSubmitContainer(false);

        // Resets the comment state for this upload. The comment controls stay disabled until
        // onReportDataIdReceived delivers a new id.
        _reportDataId = -1;
        _submitCommentButton.SetEnabled(false);
        _commentTextField.value = "";
        _onlyAddComment = false;

        NordeDexManager.SendReport(_titleTextField.value,
            _descriptionTextField.value, _progressBar, _currentTab == FeedbackFormTab.Bug ? FeedbackType.Bug : (byte) 1);

        // The fields are cleared on a later dispatcher pass, after SendReport has already been
        // given their values.
        UnityMainThreadDispatcher.Instance().Enqueue(() =>
        {
            _summaryTextField.value = "";
            _titleTextField.value = "";
            _descriptionTextField.value = "";
        });
    }

    /// <summary>
    /// The title is pre-filled from the step-1 summary. The description hint depends on whether a
    /// bug or a suggestion is being written.
    /// </summary>
    private void GoToStep3()
    {
        GlobalUIController.Hide(_step2Container);
        GlobalUIController.Show(_step3Container);
        _titleTextField.value = _summaryTextField.value;
        _descriptionTextField.textEdition.placeholder = LocaManager.GetNordeDex(_currentTab == FeedbackFormTab.Bug
            ? "Please describe the problem in more detail and, if necessary, how it can be recreated and when it occurs."
            : "Please describe your suggestion in more detail so that other players can understand it and support it if they wish.");
    }

    /// <summary>
    /// An empty summary blocks the step change. Only the pointer path (viaKeyboard false) moves
    /// focus back to the field.
    /// </summary>
    private void GoToStep2(bool viaKeyboard)
    {
        if (_summaryTextField.value.Length < 1)
        {
            if (!viaKeyboard)
                _summaryTextField.Focus();
            return;
        }

        GlobalUIController.Hide(_step1Container);

        _newReportDescriptionLabel.text = LocaManager.GetNordeDex(_currentTab == FeedbackFormTab.Bug
            ? "My problem does not appear in the list"
            : "My feature request does not appear in the list");

        UpdateFoundIssues();
    }

    private void BackToStep1()
    {
        GlobalUIController.Hide(_step2Container);
        GlobalUIController.Show(_step1Container);
        _summaryTextField.Focus();
    }

    /// <summary>
    /// Selecting the new-report option collapses every found issue, but not the common list, and
    /// enables the button that leads to step 3.
    /// </summary>
    private void SelectNewReportPanel()
    {
        _nextButton2.SetEnabled(true);
        foreach (var child in _foundIssuesScrollView.Children().OfType<NordeDexIssueItem>())
        {
            child.Collapse();
        }

        _newReportPanel.AddToClassList("expanded");
    }
    private void UnselectNewReportPanel()
    {
        _newReportPanel.RemoveFromClassList("expanded");
        _nextButton2.SetEnabled(false);
    }

    /// <summary>
    /// commentVisible is true when adding to an existing report and false for a new one. The steps
    /// and the back link are hidden at once, while showing the submit container is queued for a
    /// later dispatcher pass.
    /// </summary>
    private void ShowSubmitContainer(bool commentVisible)
    {
        GlobalUIController.Hide(_submitSuccess);
        GlobalUIController.Show(_progressBar);
        GlobalUIController.Hide(_step1Container);
        GlobalUIController.Hide(_step2Container);
        GlobalUIController.Hide(_step3Container);
        GlobalUIController.Hide(_backLink);
        GlobalUIController.SetVisible(_extraCommentInputContainer, commentVisible);
        _progressBar.Value = 0;
        _feedbackStatusLabel.text = LocaManager.GetNordeDex("Sending feedback");
        _commentTextField.value = "";
        UnityMainThreadDispatcher.Instance().Enqueue(() => GlobalUIController.Show(_submitContainer));
    }

    /// <summary>
    /// Disables the comment controls so the same comment cannot be sent twice. A failure is only
    /// logged, and the controls stay disabled until another report data id arrives.
    /// </summary>
    private void SubmitComment()
    {
        _commentTextField.SetEnabled(false);
        _submitCommentButton.SetEnabled(false);
        _feedbackStatusLabel.text = LocaManager.GetNordeDex("Sending feedback");

        new Thread(() =>
        {
            try
            {
                // Sends the id stored by onReportDataIdReceived. Before any id arrives it is -1,
                // but the button is disabled until then.
                ApiClientNordeDex.Instance.AddComment(new AddCommentRequestDtoPu(_commentTextField.value,
                    NordeDexManager.SteamId, _reportDataId));
                UnityMainThreadDispatcher.Instance().Enqueue(() =>
                {
                    GlobalUIController.Hide(_extraCommentInputContainer);
                    GlobalUIController.Show(_submitSuccess);
                    _feedbackStatusLabel.text = LocaManager.GetNordeDex("Your feedback has been successfully uploaded. Thank you very much!");
                });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }).Start();

        GlobalActions.onPlayButtonClickSound?.Invoke();
    }

    /// <summary>
    /// Each stage has its own try block, so a failure in one stage is logged and the later stages
    /// still run. _currentTab is set before the subheader, visibility and list updates because all
    /// three read it.
    /// </summary>
    public void SwitchTab(FeedbackFormTab tab)
    {
        if (_currentTab == tab)
            return;

        try
        {
            GlobalUIController.Deselect(_feedbackTypeBug);
            GlobalUIController.Deselect(_feedbackTypeFeature);
            GlobalUIController.Deselect(_feedbackTypeMyReports);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        try
        {
            _currentTab = tab;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }

        UpdateSubheaderText();

        try
        {
            switch (_currentTab)
            {
                case FeedbackFormTab.Bug:
                    GlobalUIController.Select(_feedbackTypeBug);
                    _frequentlyLabel.text = LocaManager.GetNordeDex("Currently frequently reported");
                    break;
                case FeedbackFormTab.Feature:
                    GlobalUIController.Select(_feedbackTypeFeature);
                    _frequentlyLabel.text = LocaManager.GetNordeDex("Currently frequently suggested");
                    break;
                case FeedbackFormTab.MyReports:
                    GlobalUIController.Select(_feedbackTypeMyReports);
                    _frequentlyLabel.text = "";
                    break;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
        try
        {
            UpdateTextfieldVisibility();
            UpdateList();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Writes the subheader for the current tab. MyReports gets an empty subheader.
    /// </summary>
    private void UpdateSubheaderText()
    {
        try
        {
            switch (_currentTab)
            {
                case FeedbackFormTab.Bug:
                    _subheaderLabel.text = LocaManager.GetNordeDex("New bug report");
                    break;
                case FeedbackFormTab.Feature:
                    _subheaderLabel.text = LocaManager.GetNordeDex("New feature request");
                    break;
                case FeedbackFormTab.MyReports:
                    _subheaderLabel.text = "";
                    break;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// True while a vote or comment on an existing report is in progress. The upload success
    /// handler reads it to choose what to show.
    /// </summary>
    private bool _onlyAddComment;

    /// <summary>
    /// The summary field, step-1 buttons and subheader are visible only off the MyReports tab and
    /// only with an account whose feedbackMode is below 2. For example, a null account, or
    /// feedbackMode 2, hides all three on every tab.
    /// </summary>
    private void UpdateTextfieldVisibility()
    {
        var visible = _currentTab != FeedbackFormTab.MyReports && NordeDexManager.Account is {feedbackMode: < 2};
        GlobalUIController.SetVisible(_buttonsStep1Container, visible);
        GlobalUIController.SetVisible(_summaryTextField, visible);
        GlobalUIController.SetVisible(_subheaderLabel, visible);
    }
}
