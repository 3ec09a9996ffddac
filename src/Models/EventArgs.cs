using Copyra.Services;

namespace Copyra.Models;

public class SnippetSyncEventArgs : EventArgs
{
    public bool FoldersChanged { get; set; }
    public bool ItemsChanged { get; set; }
}

public class HotKeyEventArgs : EventArgs
{
    public HotKeyType Type { get; set; }
}

/// <summary>
/// LAN 同步的已配对设备（LAN 同步不在本版本中运行）
/// </summary>
public class PairedDevice
{
}

public class LanPairRequestEventArgs : EventArgs
{
}
