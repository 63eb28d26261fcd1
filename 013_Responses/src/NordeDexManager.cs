/*
 * Collects a player feedback report and sends it to a web service in stages. SendReport creates
 * the report on a worker thread, SendReportData attaches system data to it, and coroutines then
 * post a screenshot, a savegame and the two player logs as multipart forms to one upload URL.
 * Worker threads make the blocking API calls and pass their results to UnityMainThreadDispatcher's
 * Enqueue, and from there the progress-bar updates, further coroutines and the public callback
 * fields run. CaptureScreenshot has to finish before an upload because UploadScreenshot reads the
 * shared _screenshot texture it fills. Init stores the identity values the other calls send and
 * starts a loop that reports playtime every minute.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using NordeDexWebservice.Enums;
using NordeDexWebservice.Responses;
using NordeDexWebservice.Responses.Requests;
using UnityEngine;
using UnityEngine.Networking;

public static class NordeDexManager
{
    /// <summary>
    /// Resolved once, when the class is first used. Every upload coroutine posts to this same
    /// address, and the form's type field tells the uploads apart.
    /// </summary>
    private static readonly string UploadReportDataUrl = NordeDexHost.Resolve("https://reports.example:8545/NordeDex/uploadReportData");

    /// <summary>
    /// Filled by CaptureScreenshot and read by UploadScreenshot. It stays null until a capture
    /// succeeds.
    /// </summary>
    private static Texture2D _screenshot;

    #region Actions

    /// <summary>
    /// These callbacks are raised from dispatcher-queued actions or coroutines, and ResetActions
    /// clears every one of them.
    /// </summary>
    public static Action onReportUploadSuccessful;
    public static Action<int> onReportDataIdReceived;
    public static Action onFailedToSendReport;
    /// <summary>
    /// UploadSavegame yields the returned enumerator, so the save finishes before the file is read.
    /// </summary>
    public static Func<IEnumerator> onSaveGame;
    public static Action<string> onNoDatabaseConnection;

    #endregion

    public static string Version { get; private set; }
    public static string SteamId { get; private set; }
    public static string ProjectToken { get; private set; }

    /// <summary>
    /// Set by the playtime loop on a thread-pool thread. While it is null, Login is attempted again
    /// on each minute's tick.
    /// </summary>
    public static AccountDtoPu Account { get; set; }

    public static void ResetActions()
    {
        onReportUploadSuccessful = null;
        onReportDataIdReceived = null;
        onFailedToSendReport = null;
        onSaveGame = null;
        onNoDatabaseConnection = null;
    }

    /// <summary>
    /// Must run before SendReport or SendReportData, which send Version, SteamId and ProjectToken.
    /// Each call starts another playtime loop.
    /// </summary>
    public static void Init(string projectToken, string version, string steamId)
    {
        Version = version;
        SteamId = steamId;
        ProjectToken = projectToken;
        UnityMainThreadDispatcher.Instance().StartCoroutine(SendPlaytimeStatistic());
    }


    /// <summary>
    /// The form is shown first so that GetForm returns the instance whose tab is switched. With no
    /// tab given, no switch is requested.
    /// </summary>
    public static void Show(NordeDexForm.FeedbackFormTab? tab = null)
    {
        GlobalUIController.ShowForm(typeof(NordeDexForm));
        if (tab.HasValue)
            ((NordeDexForm)GlobalUIController.GetForm(typeof(NordeDexForm))).SwitchTab(tab.Value);
    }

    /// <summary>
    /// NewReport runs on a new thread, and the outcome is handled on the dispatcher. An id of 0 or
    /// less raises onFailedToSendReport and stops. Otherwise the bar goes to 10, report data is
    /// sent with currentProblem true, and a screenshot upload with reportDataId 0 starts alongside
    /// it.
    /// </summary>
    public static void SendReport(string title, string description, ProgressBarUIToolkit progressBar, byte type)
    {
        // Gathered before the thread starts, so the worker only uses the captured value.
        var systemInfo = GetSystemInfo();

        progressBar.Value = 0f;

        Thread sendReport = new Thread(() =>
        {
            var reportId = ApiClientNordeDex.Instance.NewReport(new ReportDtoPu(ProjectToken, SteamId, title,
                description, Version, LocaManager.GetCurrentLanguageCode(), type, systemInfo));
            if (reportId <= 0)
            {
                UnityMainThreadDispatcher.Instance().Enqueue(() => onFailedToSendReport?.Invoke());
                return;
            }

            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                progressBar.Value = 10f;
                SendReportData(reportId, true, progressBar, type);

                UnityMainThreadDispatcher.Instance()
                    .StartCoroutine(UploadScreenshot(reportId, 0, SteamId, progressBar));
            });
        });

        sendReport.Start();
    }

    private static SystemInfoDtoPu GetSystemInfo()
    {
        var systemInfo = new SystemInfoDtoPu(SystemInfo.operatingSystem, SystemInfo.processorType,
            SystemInfo.systemMemorySize, SystemInfo.graphicsDeviceType.ToString(), SystemInfo.graphicsDeviceName,
            SystemInfo.graphicsMemorySize, SystemInfo.graphicsDeviceVendor,
            PlayerPrefs.GetString("uuid")
        );

        return systemInfo;
    }

    /// <summary>
    /// The data id always reaches onReportDataIdReceived first. With currentProblem true the upload
    /// chain follows; with false the report is finished at once and the bar is set to 100.
    /// </summary>
    public static void SendReportData(int reportId, bool currentProblem, ProgressBarUIToolkit progressBar, byte type)
    {
        var systemInfo = GetSystemInfo();

        Thread sendReport = new Thread(() =>
        {
            var reportDataId = ApiClientNordeDex.Instance.NewReportData(new ReportDataDtoPu(reportId, SteamId,
                systemInfo));

            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                // Checked inside the enqueued action, so failure and success callbacks run from
                // the same place.
                if (reportDataId <= 0)
                {
                    onFailedToSendReport?.Invoke();
                    return;
                }

                onReportDataIdReceived?.Invoke(reportDataId);

                // When called from SendReport, this moves the bar from 10 to 20.
                progressBar.Value += 10f;

                if (currentProblem)
                    UnityMainThreadDispatcher.Instance()
                        .StartCoroutine(UploadCoroutine(reportId, reportDataId, SteamId, progressBar, type));
                else
                    UploadSuccessful(progressBar);
            });
        });

        sendReport.Start();
    }

    /// <summary>
    /// Tries a capture immediately. If that throws or yields nothing, it waits 0.1 s of real time
    /// and the end of a frame, then tries once more. A second failure is only logged and leaves
    /// _screenshot null.
    /// </summary>
    public static IEnumerator CaptureScreenshot()
    {
        _screenshot = null;
        try
        {
            _screenshot = ScreenCapture.CaptureScreenshotAsTexture();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            // first call fails mostly
            _screenshot = null;
        }

        // A Unity Object converts to false when it is null as well as when it has been destroyed.
        if (!_screenshot)
        {
            yield return new WaitForSecondsRealtime(0.1f);
            yield return new WaitForEndOfFrame();
            try
            {
                _screenshot = ScreenCapture.CaptureScreenshotAsTexture();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>
    /// Each yield waits for the nested coroutine, so the uploads run one after another. The
    /// savegame and both logs are sent only for bug reports. UploadSuccessful still runs after a
    /// step that only logged a failure.
    /// </summary>
    private static IEnumerator UploadCoroutine(int reportId, int reportDataId, string userId,
        ProgressBarUIToolkit progressBar, byte type)
    {
        yield return UploadScreenshot(reportId, reportDataId, userId, progressBar);

        if (type == FeedbackType.Bug)
        {
            yield return UploadSavegame(reportId, reportDataId, userId, progressBar);
            yield return UploadLogfile(reportId, reportDataId, userId, false, progressBar);
            yield return UploadLogfile(reportId, reportDataId, userId, true, progressBar);
        }


        // Sets the bar to 100 whatever total the earlier increments reached.
        UploadSuccessful(progressBar);
    }

    private static void UploadSuccessful(ProgressBarUIToolkit progressBar)
    {
        progressBar.Value = 100f;
        GlobalActions.onPlayConfirmSound?.Invoke();
        onReportUploadSuccessful?.Invoke();
    }


    /// <summary>
    /// Encodes the shared screenshot as JPEG and posts it with a 30-second timeout. An encoding or
    /// form error ends the coroutine without touching the bar. A failed request is only logged, and
    /// the bar still gains 10.
    /// </summary>
    private static IEnumerator UploadScreenshot(int reportId, int reportDataId, string userId,
        ProgressBarUIToolkit progressBar)
    {
        // Umwandeln des Screenshots in ein Byte-Array
        byte[] screenshotBytes;

        // The form is built inside try/catch and sent after it, because C# does not allow yield
        // return inside a try block that has a catch clause.
        WWWForm form;
        try
        {
            screenshotBytes = _screenshot.EncodeToJPG();
            form = CreateWWWForm(reportId, reportDataId, userId);
            form.AddField("type", "screenshot");
            form.AddBinaryData("file", screenshotBytes, "Screenshot" + reportId + ".jpg", "image/jpg");
        }
        catch (Exception error)
        {
            Debug.LogError("Fehler beim Hochladen des Screenshots: " + error.Message);
            yield break;
        }

        using UnityWebRequest request = UnityWebRequest.Post(UploadReportDataUrl, form);
        // Timeout auf 30 Sekunden setzen
        request.timeout = 30;

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Upload fehlgeschlagen: " + request.error);
        }
        else
        {
            Debug.Log("Screenshot erfolgreich hochgeladen");
        }

        progressBar.Value += 10f;
    }

    /// <summary>
    /// These fields are common to every upload. reportDataId is 0 for the screenshot that
    /// SendReport sends directly.
    /// </summary>
    private static WWWForm CreateWWWForm(int reportId, int reportDataId, string userId)
    {
        var form = new WWWForm();
        form.AddField("reportId", reportId.ToString());
        form.AddField("userId", userId);
        form.AddField("reportDataId", reportDataId);
        return form;
    }


    /// <summary>
    /// In a running game it asks onSaveGame to save, then reads the fixed reportSavegame files from
    /// the save folder and deletes them afterwards. In the main menu or behind the loading screen
    /// it reads the first entry of the save list instead and keeps that file.
    /// </summary>
    private static IEnumerator UploadSavegame(int reportId, int reportDataId, string userId,
        ProgressBarUIToolkit progressBar)
    {
        bool useLatestSavegame = false;

        if (!GlobalState.MainMenu && !LoadingScreen.Visible)
        {
            if (onSaveGame != null)
                yield return onSaveGame();
        }
        else
            useLatestSavegame = true;

        progressBar.Value += 10f;
        // With no save to fall back on, the upload is skipped after only the first 10 is added.
        if (useLatestSavegame && SaveGameManager.Instance.GetSaveGameList(null).Count < 1)
            yield break;

        string savePath;
        string metaPath;
        WWWForm form;

        try
        {
            if (useLatestSavegame)
            {
                savePath = Path.Join(SaveGameManager.Instance.SaveGamePath,
                    SaveGameManager.Instance.GetSaveGameList(null).First().fileInfo.Name);
                metaPath = savePath.Replace(".savegame", ".metafile");
            }
            else
            {
                savePath = Path.Join(SaveGameManager.Instance.SaveGamePath, "reportSavegame.savegame");
                metaPath = Path.Join(SaveGameManager.Instance.SaveGamePath, "reportSavegame.metafile");
            }

            form = CreateWWWForm(reportId, reportDataId, userId);
            form.AddField("type", "savegame");
            // The upload is always named reportSavegame.savegame, whichever save was read.
            form.AddBinaryData("file", File.ReadAllBytes(savePath), "reportSavegame.savegame",
                "application/octet-stream");
        }
        catch (Exception e)
        {
            Debug.LogError("Fehler beim Hochladen des Savegames: " + e.Message);
            yield break;
        }

        using UnityWebRequest request = UnityWebRequest.Post(UploadReportDataUrl, form);
        // Timeout auf 600 Sekunden setzen
        request.timeout = 600;

        yield return request.SendWebRequest();

        try
        {
            if (request.result != UnityWebRequest.Result.Success)
                Debug.LogError("Upload fehlgeschlagen: " + request.error);
            else
                Debug.Log("Savegame erfolgreich hochgeladen");


            // Only the report save is deleted; an existing save taken from the list is left in
            // place.
            if (!useLatestSavegame)
            {
                if (File.Exists(savePath))
                    File.Delete(savePath);
                if (File.Exists(metaPath))
                    File.Delete(metaPath);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Fehler beim Löschen des Savegames: " + e.Message);
        }


        progressBar.Value += 20f;
    }

    /// <summary>
    /// Player-prev.log is sent with type prevlogfile and Player.log with type logfile. A missing
    /// file is logged and skipped without adding to the bar.
    /// </summary>
    private static IEnumerator UploadLogfile(int reportId, int reportDataId, string userId, bool prevLog,
        ProgressBarUIToolkit progressBar)
    {
        string fileName = prevLog ? "Player-prev.log" : "Player.log";
        WWWForm form;

        string filePath = Path.Join(Application.persistentDataPath, fileName);

        try
        {
            form = CreateWWWForm(reportId, reportDataId, userId);
            form.AddField("type", prevLog ? "prevlogfile" : "logfile");

            byte[] bytes;
            // FileShare.ReadWrite allows the file to be opened even while another handle has it
            // open for writing.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var memoryStream = new MemoryStream())
            {
                fileStream.CopyTo(memoryStream);
                bytes = memoryStream.ToArray();
            }

            form.AddBinaryData("file", bytes, fileName, "application/octet-stream");
        }
        catch (Exception e)
        {
            Debug.LogError("Fehler beim Hochladen der Logdatei: " + e.Message);
            yield break;
        }

        using UnityWebRequest request = UnityWebRequest.Post(UploadReportDataUrl, form);
        request.timeout = 400;

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
            Debug.LogError("Upload fehlgeschlagen: " + request.error);
        else
            Debug.Log(fileName + " erfolgreich hochgeladen");

        progressBar.Value += 10f;
    }

    /// <summary>
    /// Reads the uuid and user name once, then loops without end. Every 60 seconds of real time it
    /// queues a thread-pool job that logs in while Account is null and then adds playtime.
    /// </summary>
    private static IEnumerator SendPlaytimeStatistic()
    {
        var uuid = GlobalFunctions.playerPrefs.GetString("uuid");

        var username = SteamManager.Instance.GetUserName();

        while (true)
        {
            // Because the wait comes first, the first playtime call happens one minute after Init.
            yield return new WaitForSecondsRealtime(60);

            try
            {
                ThreadPool.QueueUserWorkItem(o =>
                {
                    if (Account == null)
                        Account = ApiClientNordeDex.Instance.Login(new LoginRequestDtoPu(SteamId,
                            uuid, GlobalFunctions.GenerateCheckString(SteamId), username));
                    ApiClientNordeDex.Instance.AddPlaytime(new AddPlaytimeRequestDtoPu(SteamId, ProjectToken));
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
