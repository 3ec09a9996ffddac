namespace Copyra.Models;

/// <summary>
/// 局域網同步設定
/// </summary>
public class LanSyncSettings
{
    /// <summary>是否啟用 LAN 同步（預設關閉）</summary>
    public bool Enabled { get; set; } = false;

    /// <summary>本機監聽埠號（預設 52370）</summary>
    public int Port { get; set; } = 52370;

    /// <summary>自動同步間隔（秒，預設 10）</summary>
    public int SyncIntervalSeconds { get; set; } = 10;

    /// <summary>已配對設備清單</summary>
    public List<PairedDevice> PairedDevices { get; set; } = [];

    /// <summary>上次成功同步的時間戳</summary>
    public long LastSyncTimestamp { get; set; } = 0;
}
