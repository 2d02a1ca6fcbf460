using System.Diagnostics;
using System.Net;
using Microsoft.Net.Http.Headers;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup.Services;

/// <summary>
/// One HTTP answer from a provider, boiled down to what the engine needs: the status code, the body,
/// how long it took, and – only when the request could not complete at all – why.
/// </summary>
public class ProviderHttpResponse
{
    public int StatusCode { get; set; }
    public string Body { get; set; }
    public long ElapsedMs { get; set; }

    /// <summary>Populated only when the request could not complete (no response at all).</summary>
    public string Error { get; set; }

    /// <summary>Whether the provider returned an HTTP answer rather than failing to respond.</summary>
    public bool Answered => StatusCode > 0;
}

/// <summary>
/// Every provider call goes through here so the timeout, the retry policy and the timing are defined
/// once rather than drifting apart between four implementations.
/// </summary>
public class UKPostcodeLookupHttpClient
{
    private readonly HttpClient _httpClient;

    public UKPostcodeLookupHttpClient(HttpClient httpClient)
    {
        httpClient.Timeout = TimeSpan.FromSeconds(10);
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation(HeaderNames.Accept, "application/json");
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation(HeaderNames.UserAgent, "MelveVo-UKPostcodeLookup/1.1");
        _httpClient = httpClient;
    }

    /// <summary>
    /// Retried only on a transport failure or a gateway-level 5xx. A 4xx means the provider understood
    /// and refused – repeating it wastes an attempt and, on a paid service, can cost real money twice –
    /// so those are never retried.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status)
        => status == HttpStatusCode.BadGateway
           || status == HttpStatusCode.ServiceUnavailable
           || status == HttpStatusCode.GatewayTimeout;

    public virtual async Task<ProviderHttpResponse> SendAsync(
        Func<HttpRequestMessage> requestFactory, CancellationToken cancellationToken)
    {
        var timer = Stopwatch.StartNew();
        var result = new ProviderHttpResponse();

        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                using var request = requestFactory();
                using var response = await _httpClient.SendAsync(request, cancellationToken);

                result.StatusCode = (int)response.StatusCode;
                result.Body = await response.Content.ReadAsStringAsync(cancellationToken);
                result.Error = null;

                if (!IsTransient(response.StatusCode))
                {
                    break;
                }
            }
            catch (HttpRequestException ex)
            {
                result.StatusCode = 0;
                result.Body = null;
                result.Error = ex.InnerException?.Message ?? ex.Message;
            }
            catch (OperationCanceledException)
            {
                result.StatusCode = 0;
                result.Body = null;
                result.Error = $"No response within {_httpClient.Timeout.TotalSeconds} seconds.";
                break;
            }

            if (attempt == 2 || cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                await Task.Delay(300, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        timer.Stop();
        result.ElapsedMs = timer.ElapsedMilliseconds;
        return result;
    }
}
