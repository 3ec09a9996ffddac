using System.Diagnostics;

namespace Copyra.Services;

/// <summary>
/// 调试日志：写到调试输出；可从任何线程调用，从不抛出
/// </summary>
public static class DebugLog
{
    public static void Log(string message)
    {
        try
        {
            Debug.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
        }
        catch
        {
        }
    }
}
