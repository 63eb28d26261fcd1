// Stand-in for the report web service: the HTTP host and the routes the 013 client calls, on loopback.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NordeDexServer;

public static class NordeDexServerHost
{
    private const long MaxUpload = 256L << 20;

    private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver()
    };

    /// <summary>Starts a fresh, empty service on the given loopback url(s) (';'-separated, port 0 picks a free one; see app.Urls).</summary>
    public static WebApplication Start(string url)
    {
        foreach (var u in url.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!new Uri(u).IsLoopback)
                throw new ArgumentException("The report service stand-in binds to loopback only: " + u);
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = MaxUpload);
        builder.Services.Configure<FormOptions>(f => f.MultipartBodyLengthLimit = MaxUpload);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The store is a service only so that tests can reach it (see ReportStore's test members).
        builder.Services.AddSingleton(new ReportStore());
        var app = builder.Build();
        Map(app, app.Services.GetRequiredService<ReportStore>());
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static void Map(WebApplication app, ReportStore s)
    {
        var root = app.MapGroup("/NordeDex");
        var rest = root.MapGroup("/rest");
        const string tail = "/{projectToken}/{version}/{userId}/{language}";

        rest.MapPost("/login", Post<LoginRequest>(s.Login));
        rest.MapPost("/newReport", Post<ReportRequest>(q => s.NewReport(q)));
        rest.MapPost("/newReportData", Post<ReportDataRequest>(q => s.NewReportData(q)));
        rest.MapPost("/removeVote", Post<ReportDataRequest>(q => s.RemoveVote(q)));
        rest.MapPost("/addComment", Post<CommentRequest>(q => s.AddComment(q)));
        rest.MapPost("/addPlaytimeMinute", Post<PlaytimeRequest>(q => s.AddPlaytimeMinute(q)));

        rest.MapGet("/getMostCommonReports" + tail, (string projectToken, string userId, string language) =>
            Answer(() => s.MostCommon(projectToken, userId, language, ReportStore.Bug)));
        rest.MapGet("/getMostCommonFeatureRequests" + tail, (string projectToken, string userId, string language) =>
            Answer(() => s.MostCommon(projectToken, userId, language, ReportStore.FeatureRequest)));
        rest.MapGet("/getMyReports" + tail, (string projectToken, string userId) =>
            Answer(() => s.Mine(projectToken, userId)));
        rest.MapGet("/getUserChangelogReports" + tail, (string projectToken, string version, string userId) =>
            Answer(() => s.Changelog(projectToken, version, userId)));
        rest.MapGet("/getSimilarReports/{projectToken}/{input}/{version}/{userId}/{language}/{type}",
            (HttpContext c, string projectToken, string input, string userId, string language, byte type) =>
                Answer(() => s.Similar(projectToken, RawSegment(c, 5) ?? input, userId, language, type)));

        root.MapPost("/uploadReportData", c => Upload(c, s));
        root.MapGet("/getScreenshot", (int reportId) =>
        {
            var file = s.Screenshot(reportId);
            return file == null
                ? Results.NotFound()
                : Results.Bytes(file.Bytes, string.IsNullOrEmpty(file.ContentType) ? "image/jpeg" : file.ContentType);
        });
    }

    private static RequestDelegate Post<T>(Func<T, object> handle) where T : class => async c =>
    {
        using var reader = new StreamReader(c.Request.Body);
        var text = await reader.ReadToEndAsync();
        await Answer(() => handle(JsonConvert.DeserializeObject<T>(text, Json) ?? throw new ServiceError(400, "empty body")))
            .ExecuteAsync(c);
    };

    private static async Task Upload(HttpContext c, ReportStore s)
    {
        if (!c.Request.HasFormContentType)
        {
            await Results.StatusCode(StatusCodes.Status415UnsupportedMediaType).ExecuteAsync(c);
            return;
        }
        var form = await c.Request.ReadFormAsync();
        await Answer(() =>
        {
            int.TryParse(form["reportId"], out var reportId);
            int.TryParse(form["reportDataId"], out var reportDataId);
            var files = form.Files.Select(f =>
            {
                using var ms = new MemoryStream();
                f.CopyTo(ms);
                return new StoredFile(f.FileName, f.ContentType, ms.ToArray());
            }).ToList();
            return s.Upload(reportId, reportDataId, form["userId"], form["type"], files);
        }).ExecuteAsync(c);
    }

    private static IResult Answer(Func<object> f)
    {
        try
        {
            return Results.Text(JsonConvert.SerializeObject(f(), Json), "application/json");
        }
        catch (ServiceError e)
        {
            return Results.Text(JsonConvert.SerializeObject(e.Message), "application/json", null, e.Status);
        }
        catch (JsonException e)
        {
            return Results.Text(JsonConvert.SerializeObject(e.Message), "application/json", null, 400);
        }
    }

    /// <summary>
    /// The client form-encodes free text into one path segment ('+' for space, %2F for '/'), which
    /// route values don't undo exactly, so the segment is decoded from the raw request target.
    /// </summary>
    private static string RawSegment(HttpContext c, int fromEnd)
    {
        var raw = c.Features.Get<IHttpRequestFeature>()?.RawTarget;
        if (string.IsNullOrEmpty(raw))
            return null;
        var q = raw.IndexOf('?');
        var parts = (q < 0 ? raw : raw.Substring(0, q)).Split('/');
        return parts.Length > fromEnd ? WebUtility.UrlDecode(parts[parts.Length - fromEnd]) : null;
    }
}

internal static class Program
{
    private static void Main(string[] args)
    {
        var i = Array.IndexOf(args, "--urls");
        var url = i >= 0 && i + 1 < args.Length
            ? args[i + 1]
            : args.FirstOrDefault(a => a.StartsWith("--urls="))?.Substring(7) ?? "http://127.0.0.1:5080";
        var app = NordeDexServerHost.Start(url);
        Console.WriteLine("Report service stand-in listening on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }
}
