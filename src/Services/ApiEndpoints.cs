using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Copyra.Services;

/// <summary>
/// API 基础 URL 配置
/// </summary>
internal static class ApiEndpoints
{
    // 许可证API基础 URL（支持多个备用）
    private static readonly string[] LicenseBaseUrls = new[]
    {
        "https://license.productsite.example",      // 主 API
        "https://license-backup.productsite.example"  // 备用 API
    };

    // 版本信息基础 URL（支持多个备用）
    private static readonly string[] VersionJsonUrls = new[]
    {
        "https://download.productsite.example/version.json",        // 主下载服务器
        "https://download-backup.productsite.example/version.json"   // 备用下载服务器
    };

    /// <summary>
    /// 获取许可证基础 URL（支持备用）；仅 Debug 版本中环境变量 COPYRA_LICENSE_URL 设置时只用它（指向本机的替身服务器）
    /// </summary>
    public static string[] GetLicenseBaseUrls() =>
#if DEBUG
        Environment.GetEnvironmentVariable("COPYRA_LICENSE_URL") is { Length: > 0 } url ? [url] :
#endif
        LicenseBaseUrls;

    /// <summary>
    /// 获取版本信息 URL（支持备用）；仅 Debug 版本中环境变量 COPYRA_VERSION_URL 设置时只用它（指向本机的替身服务器）
    /// </summary>
    public static string[] GetVersionJsonUrls() =>
#if DEBUG
        Environment.GetEnvironmentVariable("COPYRA_VERSION_URL") is { Length: > 0 } url ? [url] :
#endif
        VersionJsonUrls;

    /// <summary>
    /// 尝试从多个 URL 发送 POST 请求，直到成功
    /// </summary>
    public static async Task<HttpResponseMessage> PostJsonWithFallbackAsync<T>(
        HttpClient client,
        string[] baseUrls,
        string path,
        T body,
        TimeSpan timeout)
    {
        // Stays null only when baseUrls is empty, so the final throw then raises
        // NullReferenceException rather than a request error.
        Exception? lastException = null;

        // Urls are tried in array order, primary before backup; any HTTP response, even an error
        // status, is returned without trying the next.
        foreach (var baseUrl in baseUrls)
        {
            try
            {
                // Each attempt gets its own full timeout, so two urls can take up to twice the
                // timeout in total.
                using var cts = new CancellationTokenSource(timeout);
                var url = $"{baseUrl.TrimEnd('/')}/{path.TrimStart('/')}";
                
                return await client.PostAsJsonAsync(url, body, cts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                // Only network and timeout failures move on to the next url; any other exception
                // escapes at once.
                lastException = ex;
            }
        }

        throw lastException!;
    }

    /// <summary>
    /// 尝试从多个 URL 发送 POST 请求（表单数据等）
    /// </summary>
    public static async Task<HttpResponseMessage> PostWithFallbackAsync(
        HttpClient client,
        string[] baseUrls,
        string path,
        HttpContent content,
        TimeSpan timeout)
    {
        Exception? lastException = null;

        foreach (var baseUrl in baseUrls)
        {
            try
            {
                // The same content object is sent again on each retry, so it must be readable more
                // than once.
                using var cts = new CancellationTokenSource(timeout);
                var url = $"{baseUrl.TrimEnd('/')}/{path.TrimStart('/')}";
                
                return await client.PostAsync(url, content, cts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                lastException = ex;
            }
        }

        throw lastException!;
    }

    /// <summary>
    /// 尝试从多个 URL 发送 GET 请求
    /// </summary>
    public static async Task<T?> GetJsonWithFallbackAsync<T>(
        HttpClient client,
        string[] urls,
        TimeSpan timeout)
    {
        Exception? lastException = null;

        foreach (var url in urls)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeout);
                // A JSON null body returns null without trying the backup url.
                return await client.GetFromJsonAsync<T>(url, cts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                lastException = ex;
            }
        }

        throw lastException!;
    }
}
