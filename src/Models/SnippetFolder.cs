/*
 * Snippet folder model stored with LiteDB and bound to the UI through change notification. Only
 * Title and SnippetCount raise PropertyChanged. Snippets is excluded from storage, so it starts as
 * an empty list when a folder is read. Code that changes that list in place must call
 * NotifySnippetCountChanged so SnippetCount bindings refresh.
 */
using System.ComponentModel;
using LiteDB;
using Copyra.Services;

namespace Copyra.Models;

/// <summary>
/// 代码片段文件夹
/// </summary>
public class SnippetFolder : INotifyPropertyChanged
{
    [BsonId]
    public ObjectId Id { get; set; } = ObjectId.NewObjectId();

    public int Index { get; set; }

    private string _title = Lang.Get("Snippet_UntitledFolder");
    public string Title
    {
        get => _title;
        set
        {
            // Assigning the same title again raises no event.
            if (_title != value)
            {
                _title = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            }
        }
    }

    public bool IsEnabled { get; set; } = true;
    public string? HotKey { get; set; }
    public long CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Set when the folder is renamed; a folder saved without one counts as updated at CreatedAt.
    /// </summary>
    private long _updatedAt;
    public long UpdatedAt { get => _updatedAt > 0 ? _updatedAt : CreatedAt; set => _updatedAt = value; }

    private List<SnippetItem> _snippets = [];

    [BsonIgnore]
    public List<SnippetItem> Snippets
    {
        get => _snippets;
        set
        {
            _snippets = value;
            // Replacing the list notifies SnippetCount only, not Snippets itself.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SnippetCount)));
        }
    }

    [BsonIgnore]
    public int SnippetCount => _snippets.Count;

    public void NotifySnippetCountChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SnippetCount)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
