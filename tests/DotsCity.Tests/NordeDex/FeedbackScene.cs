using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using NordeDexServer;
using NordeDexWebservice.Responses.Requests;
using UnityEngine;
using UnityEngine.UIElements;

namespace DotsCity.Tests.NordeDex
{
    /// <summary>
    /// The default world with the feedback client's scene objects (dispatcher, UI controller, both forms), started
    /// against the report service stand-in, which runs in-process once for all tests (each test has its own project token).
    /// </summary>
    public sealed class FeedbackScene : IDisposable
    {
        private static WebApplication service;

        public FeedbackScene(string player = "me")
        {
            Store = StartService();
            City = new CityWorld();
            Token = "project-" + Guid.NewGuid().ToString("N");
            Me = player + "-" + Token;
            NordeDexManager.ResetActions();
            NordeDexManager.Account = null;
            CityWorld.Add<UnityMainThreadDispatcher>("Main Thread Dispatcher");
            CityWorld.Add<GlobalUIController>("UI");
            Form = CityWorld.Add<NordeDexForm>("Feedback Form");
            Notification = CityWorld.Add<NordeDexNotification>("Feedback Notification");
            NordeDexManager.Init(Token, "1.0", Me);
        }

        internal ReportStore Store { get; }
        public CityWorld City { get; }
        public string Token { get; }
        public string Me { get; }
        public NordeDexForm Form { get; }
        public NordeDexNotification Notification { get; }
        public static ApiClientNordeDex Api => ApiClientNordeDex.Instance;

        internal static ReportStore StartService()
        {
            if (service == null)
            {
                service = NordeDexServerHost.Start("http://127.0.0.1:0");
                NordeDexHost.Url = service.Urls.First();
            }
            return service.Services.GetRequiredService<ReportStore>();
        }

        public static SystemInfoDtoPu System(string uuid = "uuid") => new SystemInfoDtoPu("os", "cpu", 8192, "Null", "gpu", 0, "", uuid);

        public int NewReport(string user, string title, byte type = 0) =>
            Api.NewReport(new ReportDtoPu(Token, user, title, title + ", described", "1.0", "en", type, System()));

        public VisualElement Q(string name) => Form.GetComponent<UIDocument>().rootVisualElement.Q(name);

        public T Q<T>(string name) where T : VisualElement => Form.GetComponent<UIDocument>().rootVisualElement.Q<T>(name);

        public bool FormShown => Shown(Form.GetComponent<UIDocument>().rootVisualElement.Children().First());

        public static bool Shown(VisualElement e) => e.style.display.value != DisplayStyle.None;

        /// <summary>The loaded items of a list, by their title as the player reads it.</summary>
        public static List<string> Titles(VisualElement list) =>
            list.Query<NordeDexIssueItem>().ToList().Select(i => i.Q<Label>(className: "issue-item__title")?.text).ToList();

        public static NordeDexIssueItem Item(VisualElement list, string title) =>
            list.Query<NordeDexIssueItem>().ToList().Single(i => i.dataSource.title == title);

        public static void Click(VisualElement e)
        {
            using var click = ClickEvent.GetPooled();
            e.SendEvent(click);
        }

        /// <summary>Runs player frames until the condition holds; the client works on threads and over HTTP, so real time passes too.</summary>
        public void Until(Func<bool> condition, float frameTime = 1f / 60f)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(15))
                    throw new TimeoutException("The condition did not come true.");
                City.Frames(1, frameTime);
                Thread.Sleep(2);
            }
        }

        // Requests still on their threads (after a failed assertion) finish before the scene and its dispatcher go.
        public void Dispose()
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 300)
            {
                City.Frames(1);
                Thread.Sleep(10);
            }
            City.Dispose();
        }
    }
}
