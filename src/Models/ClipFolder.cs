using System.ComponentModel;
using LiteDB;

namespace Copyra.Models;

/// <summary>
/// 剪贴板文件夹：按索引显示历史中的一段（Index * MaxItemsPerFolder 起）
/// </summary>
public class ClipFolder : INotifyPropertyChanged
{
    [BsonId]
    public ObjectId Id { get; set; } = ObjectId.NewObjectId();

    public int Index { get; set; }
    public string Icon { get; set; } = "\uE8B7";

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                _name = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }
    }

    private bool _isActive;
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive != value)
            {
                _isActive = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
            }
        }
    }

    /// <summary>
    /// Filled by IDataService.GetClipFolderWithItems; not stored.
    /// </summary>
    [BsonIgnore]
    public List<ClipItem> Items { get; set; } = [];

    [BsonIgnore]
    public int ItemCount => Items.Count;

    public event PropertyChangedEventHandler? PropertyChanged;
}
