/*
 * Defines the contract for a LAN sync service that is disposable and event-driven: callers start
 * or stop it, pair or unpair devices, sync on demand and refresh device status. Results come back
 * through events for status text, pairing requests, device online changes, imported clips, snippet
 * batches and connection problems. Two internal request bodies support the transfers, one carrying
 * snippets and one carrying unpairing.
 */
using System;
using System.Collections.Generic;
using Copyra.Models;

namespace Copyra.Services;

#region ==================== 公開介面 ====================

/// <summary>LAN 同步服務介面</summary>
public interface ILanSyncService : IDisposable
{
    /// <summary>同步狀態改變（訊息文字）</summary>
    event System.EventHandler<string> StatusChanged;

    /// <summary>收到對方的配對請求（含對方設備資訊）</summary>
    event System.EventHandler<LanPairRequestEventArgs> PairRequested;

    /// <summary>設備在線/離線狀態改變</summary>
    event System.EventHandler DeviceStatusChanged;

    /// <summary>收到新的剪貼簿項目（來自 LAN 同步）</summary>
    event System.EventHandler<ClipItem> ClipImported;

    /// <summary>收到新的 Snippet 批次（來自 LAN 同步）</summary>
    event System.EventHandler<SnippetSyncEventArgs> SnippetImported;

    /// <summary>連線異常時觸發</summary>
    event System.EventHandler<string> ConnectionIssueDetected;

    /// <summary>是否正在同步中</summary>
    bool IsSyncing { get; }

    /// <summary>上次成功同步的時間</summary>
    DateTimeOffset? LastSyncTime { get; }

    /// <summary>取得本機目前的局域網 IP 位址</summary>
    string? GetLocalIpAddress();

    /// <summary>啟動 LAN 監聽與定期同步</summary>
    void Start();

    /// <summary>停止服務</summary>
    void Stop();

    /// <summary>手動配對（回傳是否成功與訊息）</summary>
    Task<(bool, string)> PairWithDeviceAsync(string remoteIp, int remotePort);

    /// <summary>解除已配對的設備</summary>
    Task UnpairDeviceAsync(PairedDevice device);

    /// <summary>立即同步（不需等待定時器）</summary>
    Task SyncNowAsync();

    /// <summary>重新偵測所有已配對設備的線上狀態</summary>
    Task RefreshDeviceStatusAsync();

    /// <summary>重試防火牆與 URL ACL 設定</summary>
    void RetryFirewallAndUrlAcl();
}
#endregion

#region ==================== 同步資料傳輸物件（DTO） ====================

/// <summary>Snippet 批次傳輸用 DTO</summary>
internal class LanSnippetSyncData
{
    /// <summary>
    /// Folders and snippets travel together in one batch; both start as empty lists, so a batch
    /// with nothing to send still holds non-null collections.
    /// </summary>
    public List<SyncSnippetFolder> Folders { get; set; } = [];
    public List<SyncSnippetItem> Snippets { get; set; } = [];
}

/// <summary>POST /api/unpair-request 的請求體</summary>
internal class LanUnpairRequest
{
    /// <summary>
    /// The machine identifier and its token both start as empty strings rather than null.
    /// </summary>
    public string MachineId { get; set; } = string.Empty;
    /// <summary>授權 Token</summary>
    public string Token { get; set; } = string.Empty;
}

#endregion
