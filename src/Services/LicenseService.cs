/*
 * Decides whether the app runs as licensed, in trial, trial-expired or revoked, using files in the
 * local application data folder and a license server. On construction it first looks for a signed
 * activation certificate on disk, then for a DPAPI-protected trial start date, and starts a new
 * trial if neither is usable; it then starts a timer that revalidates licensed installs online.
 * The online methods post the machine fingerprint to the license endpoints, and the replies can
 * install a certificate, replace the trial start with the server's date, or revoke the license. A
 * certificate is accepted only after its RSA signature verifies against an embedded public key
 * whose SHA-256 hash matches a stored value. All paths read and write the shared fields _status,
 * _currentLicense, _trialStartedAt and _trialDaysRemaining, and refresh a last-run timestamp used
 * to detect the clock being set back.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Copyra.Models;

namespace Copyra.Services;

public class LicenseService : ILicenseService
{
    /// <summary>
    /// Length of the trial in whole days; the days remaining are this minus the whole days elapsed
    /// since the trial start, floored at zero.
    /// </summary>
    private const int TrialDays = 30;

    /// <summary>
    /// The PEM public key is split across these constants and joined in this order by
    /// GetVerifiedPublicKey; the embedded newlines are part of the hashed text, so changing any
    /// segment, its order or its line breaks changes the hash checked against _pkFingerprint.
    /// </summary>
    private const string _pk0 = "-----BEGIN PUBLIC KEY-----\n";
    private const string _pk1 = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA";
    private const string _pk2 = "rxrziIa7CQhW+U8tXrZ9\n";
    private const string _pk3 = "GmhuFyao53C/7uzFfdfDRsMiu81wIV39XDOrxxdobqjY+cJ0DOagEu2RgqsdqKMI\n";
    private const string _pk4 = "1GiaLgjGVlNRcyDpV39pQlu1NvRjxNcG2g9II0LtYeeI70PWX2dSMn43T912/t1a\n";
    private const string _pk5 = "spP0cFn453AId7zhAXWn5d0yEJqD8dU+0XbYjzk2obDqrRcf1Vk66XzGbWgqIXbh\n";
    private const string _pk6 = "aAEnJw/XXZmM9kMrhNXAy8UDvfGRjX9XNFFMmUoaSLLAYLJ+pX1moKs+MOvzmWyO\n";
    private const string _pk7 = "0iAmooQY8nXgiomXMKDdk/XAcQoF9eWeQEyc+eElFjlbNPx2FSYefIffsq4I1q3z\n";
    private const string _pk8 = "DQIDAQAB\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Hex SHA-256 of the joined PEM text; it is compared case-insensitively with the output of
    /// Convert.ToHexString.
    /// </summary>
    private const string _pkFingerprint = "9C035B25DD76089296047E63753A9BA990DD405232633ACE164F6B354BC49F00";

    /// <summary>
    /// Joins the key segments and throws CryptographicException if their hash differs from
    /// _pkFingerprint; VerifyCertificateSignature catches that and treats the certificate as not
    /// verified.
    /// </summary>
    private static string GetVerifiedPublicKey()
    {
        Span<string> segments =
        [
            _pk0, _pk1, _pk2, _pk3, _pk4, _pk5, _pk6, _pk7, _pk8
        ];
        var full = string.Concat(segments);
        var bytes = Encoding.UTF8.GetBytes(full);
        var fp = SHA256.Create();
        try
        {
            var hex = Convert.ToHexString(fp.ComputeHash(bytes));
            if (!hex.Equals(_pkFingerprint, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("Public key integrity check failed.");
            return full;
        }
        finally
        {
            fp.Dispose();
        }
    }

    private readonly string _dataDirectory;
    private readonly string _trialFilePath;
    private readonly string _certFilePath;
    private readonly string _lastRunFilePath;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Camel-case names are used both for reading server replies and for writing activation.cert,
    /// so the saved certificate reads back with the same options in TryLoadAndVerifyCertificate.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Every branch of InitializeStatus replaces this value before the constructor returns.
    /// </summary>
    private LicenseStatus _status = LicenseStatus.NeedOnlineCheck;
    /// <summary>
    /// Computed only on the trial paths; when startup finds a valid certificate it stays 0, and
    /// DeactivateOnline reads it to choose between Trial and TrialExpired.
    /// </summary>
    private int _trialDaysRemaining;
    private LicenseInfo? _currentLicense;
    private DateTime? _trialStartedAt;

    public LicenseStatus Status => _status;
    public int TrialDaysRemaining => _trialDaysRemaining;
    public LicenseInfo? CurrentLicense => _currentLicense;
    
    /// <summary>
    /// Kept so StartPeriodicValidation can dispose a previous timer before creating a new one.
    /// </summary>
    private System.Threading.Timer? _validationTimer;
    private static readonly TimeSpan ValidationInterval = TimeSpan.FromHours(4);


    /// <summary>
    /// All file reads and the initial status decision run synchronously here, so Status is set by
    /// the time the constructor returns.
    /// </summary>
    public LicenseService()
    {
        _dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Copyra");
        // Needed before any of the files below are written; it does nothing if the folder already
        // exists.
        Directory.CreateDirectory(_dataDirectory);

        _trialFilePath = Path.Combine(_dataDirectory, "trial.dat");
        _certFilePath = Path.Combine(_dataDirectory, "activation.cert");
        _lastRunFilePath = Path.Combine(_dataDirectory, "lastrun.dat");

        // The 30-second client timeout is an outer limit; each request also passes its own 10 or
        // 15 second TimeSpan to ApiEndpoints.PostJsonWithFallbackAsync.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // Status must be decided before the timer starts, because the timer callback reads
        // _status.
        InitializeStatus();
        StartPeriodicValidation();
    }

    private void StartPeriodicValidation()
    {
        _validationTimer?.Dispose();
        // Timer takes a void callback, so the async lambda runs without being awaited; the first
        // tick comes 30 seconds after construction and then every ValidationInterval.
        // ValidateLicenseOnline catches its own exceptions, so a failed check does not end the
        // timer.
        _validationTimer = new System.Threading.Timer(async _ =>
        {
            await PeriodicValidationCallback();
        }, null, TimeSpan.FromSeconds(30), ValidationInterval); // Initial check after 30s
    }

    /// <summary>
    /// Only licensed installs are revalidated; trial and expired states cause no network traffic
    /// from the timer.
    /// </summary>
    private async Task PeriodicValidationCallback()
    {
        if (_status != LicenseStatus.Licensed)
            return;

        // Revocation is handled inside ValidateLicenseOnline; transient failures are retried on the next tick.
        await ValidateLicenseOnline();
    }

    /// <summary>
    /// Order of precedence: a valid certificate, then an existing readable trial file, and
    /// otherwise a new trial starting now.
    /// </summary>
    private void InitializeStatus()
    {
        if (TryLoadAndVerifyCertificate(out var license))
        {
            _currentLicense = license;
            _status = LicenseStatus.Licensed;
            // Stores the current time as the baseline that IsClockTamperedWith compares against on
            // later runs.
            UpdateLastRunTime();
            return;
        }

        if (TryLoadTrialData(out var trialStart))
        {
            _trialStartedAt = trialStart;
            // The clock check runs only on the trial path; a licensed start skips it.
            if (IsClockTamperedWith())
            {
                _status = LicenseStatus.TrialExpired;
                _trialDaysRemaining = 0;
                return;
            }

            // Example: a trial started 10.5 days ago gives TotalDays 10.5, the cast truncates to
            // 10, and 30 - 10 leaves 20 days; at 30 or more elapsed days the result is 0 and the
            // status becomes TrialExpired.
            var elapsed = DateTime.UtcNow - trialStart;
            _trialDaysRemaining = Math.Max(0, TrialDays - (int)elapsed.TotalDays);

            if (_trialDaysRemaining > 0)
            {
                _status = LicenseStatus.Trial;
                // Last-run time is refreshed only while the trial is active, so an expired trial
                // keeps its last stored timestamp.
                UpdateLastRunTime();
            }
            else
            {
                _status = LicenseStatus.TrialExpired;
            }
        }
        else
        {
            // Reached when trial.dat is missing or cannot be read or decrypted, because
            // TryLoadTrialData returns false on any exception; a fresh full-length trial is
            // recorded from now.
            var now = DateTime.UtcNow;
            _trialStartedAt = now;
            SaveTrialData(now);
            UpdateLastRunTime();
            _trialDaysRemaining = TrialDays;
            _status = LicenseStatus.Trial;
        }
    }

    /// <summary>
    /// Returns the per-process cached value from MachineFingerprint.
    /// </summary>
    public string GetMachineFingerprint()
    {
        return MachineFingerprint.Get();
    }

    /// <summary>
    /// Asks the server what it knows about this machine and applies the answer: a verified
    /// certificate makes the install Licensed, a trial date replaces the local one, and revocation
    /// clears the license. Success is true whenever a known status string was handled, even if the
    /// server sent no usable date and nothing changed.
    /// </summary>
    public async Task<MachineStatusResult> CheckMachineStatusOnline()
    {
        try
        {
            var fingerprint = MachineFingerprint.Get();
            var response = await ApiEndpoints.PostJsonWithFallbackAsync(
                _httpClient,
                ApiEndpoints.GetLicenseBaseUrls(),
                "/api/machine/status",
                new { MachineFingerprint = fingerprint },
                TimeSpan.FromSeconds(10));

            if (!response.IsSuccessStatusCode)
            {
                // Reads and discards the error body; only the generic network error is reported.
                await response.Content.ReadAsStringAsync();
                return new MachineStatusResult
                {
                    Success = false,
                    ErrorMessage = Lang.Get("License_NetworkError")
                };
            }

            var result = await response.Content.ReadFromJsonAsync<MachineStatusResponse>(_jsonOptions);
            if (result == null)
            {
                return new MachineStatusResult { Success = false, ErrorMessage = Lang.Get("License_ServerError") };
            }

            switch (result.Status)
            {
                // If the certificate is missing or fails signature verification, the server's
                // trial date is applied instead.
                case "activated":
                    if (result.Certificate != null && VerifyCertificateSignature(result.Certificate, out var licenseInfo))
                    {
                        SaveCertificate(result.Certificate);
                        _currentLicense = licenseInfo;
                        _status = LicenseStatus.Licensed;
                        UpdateLastRunTime();
                    }
                    else
                    {
                        ApplyServerTrialStart(result.TrialStartedAt);
                    }
                    break;

                case "revoked":
                    HandleLicenseRevoked(Lang.Get("License_KeyRevoked"));
                    break;

                case "trial":
                case "new":
                    ApplyServerTrialStart(result.TrialStartedAt);
                    break;

                // An unrecognised status string changes no state and is reported as a server
                // error.
                default:
                    return new MachineStatusResult { Success = false, ErrorMessage = Lang.Get("License_ServerError") };
            }

            return new MachineStatusResult { Success = true };
        }
        catch (HttpRequestException)
        {
            return new MachineStatusResult { Success = false, ErrorMessage = Lang.Get("License_NetworkError") };
        }
        catch (TaskCanceledException)
        {
            return new MachineStatusResult { Success = false, ErrorMessage = Lang.Get("License_NetworkError") };
        }
        catch (Exception)
        {
            return new MachineStatusResult { Success = false, ErrorMessage = Lang.Get("License_ServerError") };
        }
    }

    /// <summary>
    /// A null date leaves all state unchanged; otherwise the server's date overwrites trial.dat and
    /// the remaining days and status are recomputed as in InitializeStatus.
    /// </summary>
    private void ApplyServerTrialStart(DateTime? trialStartedAt)
    {
        if (!trialStartedAt.HasValue)
            return;

        _trialStartedAt = trialStartedAt.Value;
        SaveTrialData(_trialStartedAt.Value);
        UpdateLastRunTime();
        
        var elapsed = DateTime.UtcNow - _trialStartedAt.Value;
        _trialDaysRemaining = Math.Max(0, TrialDays - (int)elapsed.TotalDays);
        _status = _trialDaysRemaining > 0 ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
    }

    /// <summary>
    /// Registers this machine's trial with the server or gets back its existing start date, which
    /// then replaces the local one; unlike the other online methods, every exception here is
    /// reported as a network error.
    /// </summary>
    public async Task<TrialResult> RegisterOrRestoreTrial()
    {
        try
        {
            var fingerprint = MachineFingerprint.Get();
            var response = await ApiEndpoints.PostJsonWithFallbackAsync(
                _httpClient,
                ApiEndpoints.GetLicenseBaseUrls(),
                "/api/trial/register",
                new { MachineFingerprint = fingerprint },
                TimeSpan.FromSeconds(10));

            if (!response.IsSuccessStatusCode)
            {
                await response.Content.ReadAsStringAsync();
                return new TrialResult { Success = false, ErrorMessage = Lang.Get("License_NetworkError") };
            }

            var result = await response.Content.ReadFromJsonAsync<TrialRegisterResponse>(_jsonOptions);
            if (result == null)
            {
                return new TrialResult { Success = false, ErrorMessage = Lang.Get("License_ServerError") };
            }

            // TrialStartedAt is a non-nullable DateTime, so if the reply omits it the value stays
            // DateTime.MinValue, the elapsed time is far beyond 30 days, and the status becomes
            // TrialExpired.
            _trialStartedAt = result.TrialStartedAt;
            SaveTrialData(_trialStartedAt.Value);
            UpdateLastRunTime();

            var elapsed = DateTime.UtcNow - _trialStartedAt.Value;
            _trialDaysRemaining = Math.Max(0, TrialDays - (int)elapsed.TotalDays);
            
            if (_trialDaysRemaining > 0)
            {
                _status = LicenseStatus.Trial;
            }
            else
            {
                _status = LicenseStatus.TrialExpired;
            }

            return new TrialResult { Success = true, TrialStartedAt = _trialStartedAt.Value };
        }
        catch (Exception)
        {
            return new TrialResult { Success = false, ErrorMessage = Lang.Get("License_NetworkError") };
        }
    }

    /// <summary>
    /// Reply shape of the trial registration endpoint, read with camel-case names.
    /// </summary>
    private class TrialRegisterResponse
    {
        public DateTime TrialStartedAt { get; set; }
        public bool IsNew { get; set; }
    }

    /// <summary>
    /// The key is trimmed and upper-cased before sending. On a non-success reply the server's error
    /// code becomes an ActivationError and a matching localised message; on success the body is the
    /// certificate itself.
    /// </summary>
    public async Task<ActivationResult> ActivateOnline(string licenseKey)
    {
        try
        {
            var fingerprint = MachineFingerprint.Get();
            var response = await ApiEndpoints.PostJsonWithFallbackAsync(
                _httpClient,
                ApiEndpoints.GetLicenseBaseUrls(),
                "/api/activate",
                new { LicenseKey = licenseKey.Trim().ToUpperInvariant(), MachineFingerprint = fingerprint },
                TimeSpan.FromSeconds(15));

            if (!response.IsSuccessStatusCode)
            {
                // If the error body is not JSON, this throws and the general catch below reports
                // ServerError; an absent or unknown code also falls through to ServerError.
                var errorResponse = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(_jsonOptions);
                var error = errorResponse?.Code switch
                {
                    "INVALID_KEY" => ActivationError.InvalidKey,
                    "KEY_EXPIRED" => ActivationError.KeyExpired,
                    "KEY_REVOKED" => ActivationError.KeyRevoked,
                    "MAX_MACHINES" => ActivationError.MaxMachinesReached,
                    _ => ActivationError.ServerError
                };
                var message = error switch
                {
                    ActivationError.InvalidKey => Lang.Get("License_InvalidKey"),
                    ActivationError.KeyExpired => Lang.Get("License_KeyExpired"),
                    ActivationError.KeyRevoked => Lang.Get("License_KeyRevoked"),
                    ActivationError.MaxMachinesReached => Lang.Get("License_MaxMachines"),
                    _ => Lang.Get("License_ServerError")
                };
                return new ActivationResult { Success = false, Error = error, ErrorMessage = message };
            }

            var cert = await response.Content.ReadFromJsonAsync<ActivationCertificate>(_jsonOptions);
            if (cert == null)
            {
                return new ActivationResult { Success = false, Error = ActivationError.ServerError, ErrorMessage = Lang.Get("License_ServerError") };
            }

            // Only the signature is checked here; the machine-fingerprint and expiry checks run
            // when the saved file is loaded by TryLoadAndVerifyCertificate on the next start.
            if (!VerifyCertificateSignature(cert, out var licenseInfo))
            {
                return new ActivationResult { Success = false, Error = ActivationError.ServerError, ErrorMessage = Lang.Get("License_InvalidCert") };
            }

            // The certificate is written before any state changes, so if the write throws the
            // catch reports ServerError and the previous status remains.
            SaveCertificate(cert);
            _currentLicense = licenseInfo;
            _status = LicenseStatus.Licensed;
            UpdateLastRunTime();

            return new ActivationResult { Success = true };
        }
        catch (HttpRequestException)
        {
            return new ActivationResult { Success = false, Error = ActivationError.NetworkError, ErrorMessage = Lang.Get("License_NetworkError") };
        }
        catch (TaskCanceledException)
        {
            return new ActivationResult { Success = false, Error = ActivationError.NetworkError, ErrorMessage = Lang.Get("License_NetworkError") };
        }
        catch (Exception)
        {
            return new ActivationResult { Success = false, Error = ActivationError.ServerError, ErrorMessage = Lang.Get("License_ServerError") };
        }
    }

    /// <summary>
    /// Needs a current license in memory; the local certificate is deleted only after the server
    /// accepts the deactivation, and the status then falls back to Trial or TrialExpired based on
    /// _trialDaysRemaining.
    /// </summary>
    public async Task<ActivationResult> DeactivateOnline()
    {
        try
        {
            if (_currentLicense == null)
            {
                return new ActivationResult { Success = false, ErrorMessage = Lang.Get("License_NotActivated") };
            }

            var fingerprint = MachineFingerprint.Get();
            var response = await ApiEndpoints.PostJsonWithFallbackAsync(
                _httpClient,
                ApiEndpoints.GetLicenseBaseUrls(),
                "/api/deactivate",
                new { LicenseKey = _currentLicense.LicenseKey.ToUpperInvariant(), MachineFingerprint = fingerprint },
                TimeSpan.FromSeconds(15));

            // A rejected deactivation keeps the certificate file and the Licensed status.
            if (!response.IsSuccessStatusCode)
            {
                return new ActivationResult { Success = false, Error = ActivationError.ServerError, ErrorMessage = Lang.Get("License_ServerError") };
            }

            if (File.Exists(_certFilePath))
            {
                File.Delete(_certFilePath);
            }

            _currentLicense = null;
            _status = _trialDaysRemaining > 0 ? LicenseStatus.Trial : LicenseStatus.TrialExpired;

            return new ActivationResult { Success = true };
        }
        catch (Exception)
        {
            return new ActivationResult { Success = false, Error = ActivationError.NetworkError, ErrorMessage = Lang.Get("License_NetworkError") };
        }
    }

    /// <summary>
    /// Called by the timer and usable directly. When the install is not licensed it returns Success
    /// true and IsValid false without contacting the server; on revocation it calls
    /// HandleLicenseRevoked, and on transient failures it returns Success false without changing
    /// state, so the next tick retries.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateLicenseOnline()
    {
        try
        {
            if (_status != LicenseStatus.Licensed || _currentLicense == null)
            {
                return new LicenseValidationResult { Success = true, IsValid = false, IsRevoked = false };
            }

            var fingerprint = MachineFingerprint.Get();
            var response = await ApiEndpoints.PostJsonWithFallbackAsync(
                _httpClient,
                ApiEndpoints.GetLicenseBaseUrls(),
                "/api/license/validate",
                new { LicenseKey = _currentLicense.LicenseKey.ToUpperInvariant(), MachineFingerprint = fingerprint },
                TimeSpan.FromSeconds(15));

            if (!response.IsSuccessStatusCode)
            {
                var errorResponse = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(_jsonOptions);
                // Both KEY_REVOKED and INVALID_KEY are treated as revocation; any other error code
                // leaves the license in place.
                if (errorResponse?.Code == "KEY_REVOKED" || errorResponse?.Code == "INVALID_KEY")
                {
                    // errorResponse is non-null here because one of the code comparisons above
                    // matched.
                    HandleLicenseRevoked(errorResponse.Message ?? Lang.Get("License_KeyRevoked"));
                    return new LicenseValidationResult
                    {
                        Success = true,
                        IsValid = false,
                        IsRevoked = true,
                        ErrorMessage = Lang.Get("License_KeyRevoked")
                    };
                }
                return new LicenseValidationResult { Success = false, ErrorMessage = Lang.Get("License_NetworkError") };
            }

            var result = await response.Content.ReadFromJsonAsync<LicenseValidateResponse>(_jsonOptions);
            if (result == null)
            {
                return new LicenseValidationResult { Success = false, ErrorMessage = Lang.Get("License_ServerError") };
            }

            // A successful reply can still report revocation, which is handled the same way as a
            // KEY_REVOKED error.
            if (result.IsRevoked)
            {
                HandleLicenseRevoked(result.RevokedReason ?? Lang.Get("License_KeyRevoked"));
                return new LicenseValidationResult
                {
                    Success = true,
                    IsValid = false,
                    IsRevoked = true,
                    ErrorMessage = result.RevokedReason ?? Lang.Get("License_KeyRevoked")
                };
            }

            return new LicenseValidationResult
            {
                Success = true,
                IsValid = true,
                IsRevoked = false
            };
        }
        catch (HttpRequestException)
        {
            return new LicenseValidationResult { Success = false, ErrorMessage = Lang.Get("License_NetworkError") };
        }
        catch (TaskCanceledException)
        {
            return new LicenseValidationResult { Success = false, ErrorMessage = Lang.Get("License_NetworkError") };
        }
        catch (Exception)
        {
            return new LicenseValidationResult { Success = false, ErrorMessage = Lang.Get("License_ServerError") };
        }
    }

    /// <summary>
    /// Deletes the certificate, ignoring delete failures, clears the in-memory license, sets
    /// Revoked and raises LicenseRevoked with the reason. When reached from the periodic timer, the
    /// event is raised on a thread-pool thread.
    /// </summary>
    private void HandleLicenseRevoked(string reason)
    {
        if (File.Exists(_certFilePath))
        {
            try { File.Delete(_certFilePath); } catch { }
        }

        _currentLicense = null;
        _status = LicenseStatus.Revoked;
        LicenseRevoked?.Invoke(this, reason);
    }

    public event EventHandler<string>? LicenseRevoked;

    /// <summary>
    /// Loads the saved certificate and accepts it only if the signature verifies, its machine
    /// fingerprint equals this machine's, and it has not expired; any failure or exception returns
    /// false, so InitializeStatus falls through to the trial path.
    /// </summary>
    private bool TryLoadAndVerifyCertificate(out LicenseInfo? licenseInfo)
    {
        licenseInfo = null;
        try
        {
            if (!File.Exists(_certFilePath))
                return false;

            var json = File.ReadAllText(_certFilePath);
            var cert = JsonSerializer.Deserialize<ActivationCertificate>(json, _jsonOptions);
            if (cert == null)
                return false;

            if (!VerifyCertificateSignature(cert, out licenseInfo))
                return false;

            // Exact string comparison, so any hardware change that changes MachineFingerprint.Get
            // makes the saved certificate unusable here.
            if (licenseInfo!.MachineFingerprint != MachineFingerprint.Get())
            {
                licenseInfo = null;
                return false;
            }

            // An expired certificate is rejected here but not deleted.
            if (licenseInfo.ExpiresAt < DateTime.UtcNow)
            {
                licenseInfo = null;
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The payload is Base64 of UTF-8 JSON for LicenseInfo, and the signature is RSA PKCS#1 v1.5
    /// with SHA-256 over the decoded payload bytes. Bad Base64, a failed key hash check or an
    /// invalid signature all return false; licenseInfo is set only after the signature passes.
    /// </summary>
    private static bool VerifyCertificateSignature(ActivationCertificate cert, out LicenseInfo? licenseInfo)
    {
        licenseInfo = null;
        try
        {
            var payloadBytes = Convert.FromBase64String(cert.Payload);
            var signatureBytes = Convert.FromBase64String(cert.Signature);
            var json = Encoding.UTF8.GetString(payloadBytes);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(GetVerifiedPublicKey().AsSpan());
            if (!rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;

            // Static method, so it builds its own options matching the camel-case settings of
            // _jsonOptions.
            licenseInfo = JsonSerializer.Deserialize<LicenseInfo>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            return licenseInfo != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// No exception handling here; write failures propagate to the calling method's try block.
    /// </summary>
    private void SaveCertificate(ActivationCertificate cert)
    {
        var json = JsonSerializer.Serialize(cert, _jsonOptions);
        File.WriteAllText(_certFilePath, json);
    }

    /// <summary>
    /// trial.dat holds the trial start as 8 bytes of UTC ticks, protected with DPAPI for the
    /// current Windows user plus fixed entropy; another user account cannot decrypt it, which
    /// returns false.
    /// </summary>
    private bool TryLoadTrialData(out DateTime trialStart)
    {
        trialStart = default;
        try
        {
            if (!File.Exists(_trialFilePath))
                return false;

            var encrypted = File.ReadAllBytes(_trialFilePath);
            var decrypted = ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes("CopyraTrialSalt"), DataProtectionScope.CurrentUser);
            // BitConverter uses the machine's byte order, which matches SaveTrialData writing on
            // the same machine.
            var ticks = BitConverter.ToInt64(decrypted, 0);
            trialStart = new DateTime(ticks, DateTimeKind.Utc);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Failures are ignored, so the trial start then exists only in memory for this session and a
    /// new trial is started on the next launch.
    /// </summary>
    private void SaveTrialData(DateTime trialStart)
    {
        try
        {
            var ticksBytes = BitConverter.GetBytes(trialStart.Ticks);
            var encrypted = ProtectedData.Protect(ticksBytes, Encoding.UTF8.GetBytes("CopyraTrialSalt"), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_trialFilePath, encrypted);
        }
        catch (Exception)
        {
            // Ignore failures saving trial metadata
        }
    }

    /// <summary>
    /// Returns true only when the current time is more than 24 hours earlier than the stored last
    /// run. Example: last run day 5 at 10:00 and now day 4 at 09:00, 25 hours earlier, counts as
    /// tampering; day 4 at 11:00, 23 hours earlier, does not. A missing or unreadable file counts
    /// as not tampered.
    /// </summary>
    private bool IsClockTamperedWith()
    {
        try
        {
            if (!File.Exists(_lastRunFilePath))
                return false;

            var encrypted = File.ReadAllBytes(_lastRunFilePath);
            var decrypted = ProtectedData.Unprotect(encrypted, Encoding.UTF8.GetBytes("CopyraLastRunSalt"), DataProtectionScope.CurrentUser);
            var ticks = BitConverter.ToInt64(decrypted, 0);
            var lastRun = new DateTime(ticks, DateTimeKind.Utc);

            // Tolerance of 24 hours for clock adjustments
            if (DateTime.UtcNow < lastRun.AddHours(-24))
            {
                return true; // Clock was rolled back significantly
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same 8-byte tick format and DPAPI user scope as the trial file, with different
    /// entropy, so the two files cannot be swapped for each other.
    /// </summary>
    private void UpdateLastRunTime()
    {
        try
        {
            var ticksBytes = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
            var encrypted = ProtectedData.Protect(ticksBytes, Encoding.UTF8.GetBytes("CopyraLastRunSalt"), DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_lastRunFilePath, encrypted);
        }
        catch (Exception)
        {
            // Ignore failures saving last run time
        }
    }

    /// <summary>
    /// Reply shape of the machine status endpoint; Status stays empty if absent, which falls to the
    /// default case.
    /// </summary>
    private class MachineStatusResponse
    {
        public string Status { get; set; } = "";
        public ActivationCertificate? Certificate { get; set; }
        public DateTime? TrialStartedAt { get; set; }
    }

    /// <summary>
    /// Error body shape shared by the activation and validation calls.
    /// </summary>
    private class ApiErrorResponse
    {
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Reply shape of the license validation endpoint; only IsRevoked and RevokedReason are read.
    /// </summary>
    private class LicenseValidateResponse
    {
        public bool IsValid { get; set; }
        public bool IsRevoked { get; set; }
        public string? RevokedReason { get; set; }
    }
}
