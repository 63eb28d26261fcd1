/*
 * Provides one shared client for a reporting web service. Each public call builds a relative
 * endpoint path and passes it, with an HTTP verb, to SendRequest. SendRequest sends JSON over a
 * single static HttpClient and turns the JSON reply into the requested type. The base address and
 * Accept header are set once in the static constructor, so every call shares them. Calls block the
 * calling thread until the reply arrives, and a non-success status becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Beebyte.Obfuscator;
using Newtonsoft.Json;
using NordeDexWebservice.Responses;
using NordeDexWebservice.Responses.Requests;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

[Skip]

public class ApiClientNordeDex
{
    private static readonly string BaseUrl = NordeDexHost.Resolve("https://reports-ws.example:8545/NordeDex/rest/");
    public const string BaseWarUrl = "https://reports-ws.example:8545/NordeDex/";

    private static readonly HttpClient HttpClient;
    private static ApiClientNordeDex _instance;
    private static readonly object LockObj = new object();

    static ApiClientNordeDex()
    {
        HttpClient = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        HttpClient.DefaultRequestHeaders.Add("Accept", "application/json");
    }

    private ApiClientNordeDex() { }

    public static ApiClientNordeDex Instance
    {
        get
        {
            lock (LockObj)
            {
                // The instance is created on first access inside the lock, so callers that race on
                // first use still get the same object.
                return _instance ??= new ApiClientNordeDex();
            }
        }
    }

    public TResponse SendRequest<TResponse>(string endpoint, string method, object requestData = null)
    {
        HttpResponseMessage response;

        // The verb match is exact and case-sensitive, so "get" or "PUT" falls to the default
        // branch and throws ArgumentException.
        switch (method)
        {
            case "GET":
                response = HttpClient.GetAsync(endpoint).Result;
                break;
            case "POST":
                // When requestData is null, Newtonsoft serializes it as the JSON literal null, and
                // that literal is still posted as the body.
                var contentPost = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");
                response = HttpClient.PostAsync(endpoint, contentPost).Result;
                break;
            default:
                throw new ArgumentException("Unsupported HTTP method: " + method);
        }

        if (!response.IsSuccessStatusCode)
        {
            // This throws before the body is read, so any error text the server sent is not
            // included in the exception.
            throw new Exception($"Error: {response.StatusCode}, {response.ReasonPhrase}");
        }

        // The whole body is read as a string and then parsed. For SendRequest<int>, a body of 42
        // yields the value 42.
        return JsonConvert.DeserializeObject<TResponse>(response.Content.ReadAsStringAsync().Result);
    }

    public AccountDtoPu Login(LoginRequestDtoPu loginRequestDtoPu)
    {
        return SendRequest<AccountDtoPu>("login", "POST", loginRequestDtoPu);
    }

    public int NewReport(ReportDtoPu reportDtoPu)
    {
        return SendRequest<int>("newReport", "POST", reportDtoPu);
    }

    public int NewReportData(ReportDataDtoPu reportDataDtoPu)
    {
        return SendRequest<int>("newReportData", "POST", reportDataDtoPu);
    }

    public List<ReportUserInfoDtoPu> GetMostCommonReports(string projectToken, string version, string userId, string language)
    {
        return SendRequest<List<ReportUserInfoDtoPu>>(
            $"getMostCommonReports/{projectToken}/{version}/{userId}/{language}", "GET");
    }

    public List<ReportUserInfoDtoPu> GetSimilarReports(string projectToken, string input, string version,
        string userId, string language, byte type)
    {
        // The free-text input is a path segment, so it is URL-encoded first. For example, "a b"
        // becomes "a+b", and a slash is escaped so it does not split the route.
        input = WebUtility.UrlEncode(input);
        return SendRequest<List<ReportUserInfoDtoPu>>(
            $"getSimilarReports/{projectToken}/{input}/{version}/{userId}/{language}/{type}", "GET");
    }

    public void AddComment(AddCommentRequestDtoPu addCommentRequestDtoPu)
    {
        // The reply is parsed as object and then discarded, so only the status check decides
        // whether the call succeeded.
        SendRequest<object>("addComment", "POST", addCommentRequestDtoPu);
    }

    public List<ReportUserInfoDtoPu> GetMostCommonFeatureRequests(string projectToken, string version, string userId, string language)
    {
        return SendRequest<List<ReportUserInfoDtoPu>>(
            $"getMostCommonFeatureRequests/{projectToken}/{version}/{userId}/{language}", "GET");
    }

    public List<ReportUserInfoDtoPu> GetMyReports(string projectToken, string version, string userId, string language)
    {
        return SendRequest<List<ReportUserInfoDtoPu>>(
            $"getMyReports/{projectToken}/{version}/{userId}/{language}", "GET");
    }

    public void RemoveVote(ReportDataDtoPu reportDataDto)
    {
        SendRequest<object>("removeVote", "POST", reportDataDto);
    }

    public List<ReportUserInfoDtoPu> GetUserChangelogReports(string projectToken, string version, string userId, string language)
    {
        return SendRequest<List<ReportUserInfoDtoPu>>(
            $"getUserChangelogReports/{projectToken}/{version}/{userId}/{language}", "GET");
    }

    public void AddPlaytime(AddPlaytimeRequestDtoPu addPlaytimeRequestDtoPu)
    {
        SendRequest<object>("addPlaytimeMinute", "POST", addPlaytimeRequestDtoPu);
    }
}
