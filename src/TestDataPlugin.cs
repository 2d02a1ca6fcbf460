/*
 * Decides whether the plug-in runs under a trial, a licence or neither. GetLicenseStatusAsync
 * first reads the trial start, saving it on the very first call. With a serial number it posts
 * that number to the licence server; otherwise it compares now with the trial end. The answer is
 * kept in the instance, so later calls reuse it. Errors and a debug trace pile up in lists that
 * callers read through HasErrors, GetErrors and GetDebug. RefreshRegisterAsync and
 * RenewTrialPeriodAsync drop the kept status so the next check runs again.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Services.Configuration;
using Nop.Services.Helpers;

namespace MelveVo.Plugin.Misc.UKPostcodeLookup;

/// <summary>When the trial began; stored at the first licence check.</summary>
public class UKPostcodeLookupTrialSettings : ISettings
{
    public DateTime TrialStartUtc { get; set; }
}

/// <summary>
/// The licence and trial check. Without a serial number the plug-in runs a trial that ends
/// <see cref="TrialDays"/> days after its first check. A serial number, and a trial renewal, are
/// answered by the licence server whose address is the setting "UKPostcodeLookup:LicenceServerUrl".
/// </summary>
public class TestDataPlugin
{
    public const int TrialDays = 30;

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Only RefreshRegisterAsync clears this list, so errors from several requests can pile up in
    /// one instance.
    /// </summary>
    private readonly List<string> _errors = new();
    /// <summary>
    /// Never cleared, so it grows with every licence request this instance makes.
    /// </summary>
    private readonly StringBuilder _debug = new();
    /// <summary>
    /// Null until the first check. Once set, GetLicenseStatusAsync returns it without loading
    /// settings or asking the server.
    /// </summary>
    private LicenseStatus? _status;
    private DateTime? _trialEnd;

    public TestDataPlugin(IConfiguration configuration, IHttpClientFactory httpClientFactory, ISettingService settingService,
        IStoreContext storeContext, IWebHelper webHelper)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _settingService = settingService;
        _storeContext = storeContext;
        _webHelper = webHelper;
    }

    /// <summary>
    /// TrialStartUtc is default (DateTime.MinValue) when the setting was never saved, so the first
    /// call stamps the current UTC time and saves it, and later calls reuse the stored start. For
    /// example, a start at day 0, noon, gives an end at day 30, noon.
    /// </summary>
    private async Task<DateTime> GetTrialEndAsync()
    {
        var trial = await _settingService.LoadSettingAsync<UKPostcodeLookupTrialSettings>();
        if (trial.TrialStartUtc == default)
        {
            trial.TrialStartUtc = DateTime.UtcNow;
            await _settingService.SaveSettingAsync(trial);
        }

        return trial.TrialStartUtc.AddDays(TrialDays);
    }

    /// <summary>Asks the licence server; true only when it answers that the request is granted.</summary>
    private async Task<bool> AskLicenceServerAsync(string action, string serialNumber)
    {
        // A missing or empty setting fails at once with an error and no request.
        var serverUrl = _configuration["UKPostcodeLookup:LicenceServerUrl"];
        if (string.IsNullOrEmpty(serverUrl))
        {
            _errors.Add("The licence server address is not set.");
            return false;
        }

        // TrimEnd means a base address written with or without a trailing slash gives the same
        // address ending in /verify.
        var url = serverUrl.TrimEnd('/') + "/" + action;
        // The body carries plugin, serialNumber and storeUrl, taking their names from the
        // anonymous object's properties.
        var body = JsonConvert.SerializeObject(new { plugin = PluginLog.SystemName, serialNumber, storeUrl = await GetStoreUrlAsync() });
        _debug.AppendLine($"LICENCE\t{action}\turl={url}");
        try
        {
            using var response = await _httpClientFactory.CreateClient().PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"LICENCE\thttp={(int)response.StatusCode}\tbody={text}");
            // Fields missing from the JSON keep the template's defaults: granted false and an
            // empty message. An empty body gives null, which the ?. checks below handle. Text that
            // is not JSON throws a Newtonsoft JsonException, which is caught below.
            var answer = JsonConvert.DeserializeAnonymousType(text, new { granted = false, message = string.Empty });
            // Both a success status code and granted true are needed. A 200 with granted false
            // fails, and so does a 403 with granted true.
            if (response.IsSuccessStatusCode && answer?.granted == true)
                return true;

            // The server's message is used if there is one; otherwise the error names the status
            // code, as in "The licence server refused (HTTP 403).".
            _errors.Add(string.IsNullOrEmpty(answer?.message) ? $"The licence server refused (HTTP {(int)response.StatusCode})." : answer.message);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Only network, timeout and JSON failures are caught here; any other exception reaches
            // the caller.
            _debug.AppendLine($"LICENCE\terror={exception.Message}");
            _errors.Add("The licence server could not be reached: " + exception.Message);
        }

        return false;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        // A kept status is returned even if the settings have changed since; RefreshRegisterAsync
        // drops it.
        if (_status.HasValue)
            return _status.Value;

        // The trial end is read, and saved on first use, even when a serial number decides the
        // status. This starts the trial clock at the first check either way.
        _trialEnd = await GetTrialEndAsync();
        var settings = await _settingService.LoadSettingAsync<UKPostcodeLookupSettings>();
        // A serial number made only of whitespace counts as none. With a serial number the trial
        // plays no part, so a refused or unreachable server gives Expired, not Trial.
        if (!string.IsNullOrWhiteSpace(settings.SerialNumber))
            _status = await AskLicenceServerAsync("verify", settings.SerialNumber.Trim()) ? LicenseStatus.Valid : LicenseStatus.Expired;
        else
            _status = DateTime.UtcNow < _trialEnd ? LicenseStatus.Trial : LicenseStatus.TrialExpired;

        return _status.Value;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        // Valid falls to the default arm and gives an empty string.
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.Trial => $"Trial version, it ends on {GetTrialPeriodEnd()}. Enter a serial number on the configure page.",
            LicenseStatus.TrialExpired => $"The trial period ended on {GetTrialPeriodEnd()}. The postcode lookup is off until a serial number is entered.",
            LicenseStatus.Expired => "The serial number is not valid. The postcode lookup is off.",
            _ => string.Empty
        };
    }

    public async Task<string> GetStoreUrlAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        // Uses the web helper's store location when there is no current store or its URL is null
        // or empty.
        return string.IsNullOrEmpty(store?.Url) ? _webHelper.GetStoreLocation() : store.Url;
    }

    /// <summary>The trial's end as text, known once the status has been read.</summary>
    public string GetTrialPeriodEnd()
        => _trialEnd?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>Forgets the status read so far, so the next check asks again (after the serial number changed).</summary>
    public async Task RefreshRegisterAsync()
    {
        // Errors are cleared along with the status, so the list then holds only what the new check
        // adds.
        _status = null;
        _errors.Clear();
        await GetLicenseStatusAsync();
    }

    public async Task<bool> RenewTrialPeriodAsync()
    {
        var settings = await _settingService.LoadSettingAsync<UKPostcodeLookupSettings>();
        // Sends the saved serial number as it is, without the trimming and emptiness check that
        // GetLicenseStatusAsync applies.
        if (!await AskLicenceServerAsync("renewtrial", settings.SerialNumber))
            return false;

        // A new setting object starts the trial at now, so it runs a full TrialDays from the
        // renewal. _trialEnd is not reset here, so GetTrialPeriodEnd gives the old end until the
        // next status check.
        await _settingService.SaveSettingAsync(new UKPostcodeLookupTrialSettings { TrialStartUtc = DateTime.UtcNow });
        _status = null;
        return true;
    }

    public string GetDebug() => _debug.ToString();

    public bool HasErrors() => _errors.Count > 0;

    /// <summary>
    /// Returns the live list rather than a copy, so later checks add to the list the caller already
    /// holds.
    /// </summary>
    public IList<string> GetErrors() => _errors;
}
