/*
 * Syncs clip history, snippet folders and snippets between machines through a shared folder. Each
 * item is one JSON file under clips, folders or snippets, images sit in an images folder, and
 * deletions are recorded in a tombstone list at the root. Every file carries the writing machine's
 * id, and import ignores files bearing this machine's id. Start runs SyncNowAsync on a timer,
 * which exports local items, applies tombstones and imports other machines' files; a
 * FileSystemWatcher imports single changed files between runs. The Export and Notify methods push
 * single local changes as they happen, and most file errors are swallowed so one bad file does not
 * stop the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Copyra.Models;
using LiteDB;
using Microsoft.UI.Dispatching;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Copyra.Services;

public class SyncService : ISyncService, IDisposable
{
    private const string SyncRootFolder = "CopyraSync";
    private const string ClipsSubFolder = "clips";
    private const string FoldersSubFolder = "folders";
    private const string SnippetsSubFolder = "snippets";
    private const string ImagesSubFolder = "images";
    private const string TombstonesFile = "tombstones.json";
    private const int TombstoneRetentionDays = 30;

    private readonly ISettingsService _settingsService;
    private readonly IDataService _dataService;
    /// <summary>
    /// The timer and the watcher exist only between Start and Stop.
    /// </summary>
    private Timer? _syncTimer;
    private FileSystemWatcher? _watcher;
    private bool _isDisposed;
    /// <summary>
    /// Set for the whole of SyncNowAsync. The watcher drops every event while it is set, and a
    /// later timed sync, which scans every file, picks those changes up.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// Local time of the last sync that reached its end. A sync that fails or finds no sync root
    /// leaves it unchanged.
    /// </summary>
    private DateTimeOffset? _lastSyncTime;

    public event EventHandler<string>? SyncStatusChanged;
    /// <summary>
    /// Raised for each clip a remote merge creates or changes, and again when a thumbnail is added
    /// later. The thumbnail cases run on the main window's dispatcher; the others run on the thread
    /// doing the import.
    /// </summary>
    public event EventHandler<ClipItem>? ClipImported;
    public event EventHandler<SnippetSyncEventArgs>? SnippetImported;

    public bool IsSyncing => _isSyncing;
    public DateTimeOffset? LastSyncTime => _lastSyncTime;

    private readonly object _syncLock = new();
    /// <summary>
    /// One permit. SyncNowAsync takes it with a zero timeout, so a call made while a sync runs
    /// returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _syncSemaphore = new(1, 1);
    /// <summary>
    /// Last handled time per full path, used to drop repeated watcher events within 3 seconds. Keys
    /// compare without regard to case.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastEventTimes = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lastEventTimesLock = new();
    /// <summary>
    /// Used for every shared file and the tombstone list. The export methods compare serialized
    /// text, so an unchanged item serializes to the same text and is not rewritten.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Only makes sure a machine id exists; nothing is watched or timed until Start.
    /// </summary>
    public SyncService(ISettingsService settingsService, IDataService dataService)
    {
        _settingsService = settingsService;
        _dataService = dataService;
        EnsureMachineId();
    }

    /// <summary>
    /// Does nothing unless sync is enabled with a folder set. Otherwise it creates the folder
    /// layout and points the data service's images directory at the shared images folder. It then
    /// starts the timer and the watcher and reports "started".
    /// </summary>
    public void Start()
    {
        var syncSettings = _settingsService.Settings.Sync;
        if (!syncSettings.Enabled || string.IsNullOrEmpty(syncSettings.SyncFolderPath)) return;

        var syncRoot = GetSyncRootPath();
        if (string.IsNullOrEmpty(syncRoot)) return;

        EnsureSyncDirectories(syncRoot);
        var syncImagesDir = Path.Combine(syncRoot, ImagesSubFolder);
        _dataService.SetImagesDirectory(syncImagesDir);

        // The interval never goes below 10 seconds: SyncIntervalSeconds 3 gives 10 s, and 120
        // gives 120 s. The first sync runs 5 seconds after Start.
        var interval = TimeSpan.FromSeconds(Math.Max(10, syncSettings.SyncIntervalSeconds));
        _syncTimer = new Timer(OnSyncTimerElapsed, null, TimeSpan.FromSeconds(5), interval);

        StartWatching(syncRoot);
        SyncStatusChanged?.Invoke(this, "started");
    }

    /// <summary>
    /// Reverses Start. Disposing the timer and watcher stops new runs and events, but a callback
    /// already running is not cancelled. The images directory goes back to the data service's
    /// default.
    /// </summary>
    public void Stop()
    {
        _syncTimer?.Dispose();
        _syncTimer = null;
        _watcher?.Dispose();
        _watcher = null;
        _dataService.ResetImagesDirectory();

        SyncStatusChanged?.Invoke(this, "stopped");
    }

    /// <summary>
    /// Runs one full pass in a fixed order: clips, then snippet folders, then snippets, each
    /// exporting local items before importing. All three share one tombstone list read at the
    /// start. Folders go before snippets because a new remote snippet is imported only when its
    /// folder already exists locally. An error ends the pass with an "error:" status carrying the
    /// message, and finally always clears the flag and releases the permit.
    /// </summary>
    public async Task SyncNowAsync(bool forceImport = false)
    {
        if (!await _syncSemaphore.WaitAsync(0)) return;

        try
        {
            _isSyncing = true;
            DebugLog.Log($"[Sync] SyncNowAsync 开始 (forceImport={forceImport})");
            SyncStatusChanged?.Invoke(this, "syncing");

            var syncRoot = GetSyncRootPath();
            if (string.IsNullOrEmpty(syncRoot)) return;

            EnsureSyncDirectories(syncRoot);

            var syncSettings = _settingsService.Settings.Sync;

            // forceImport turns remote import back on for good: the flag is cleared and saved
            // without notifying settings listeners.
            if (forceImport && syncSettings.SkipRemoteImport)
            {
                syncSettings.SkipRemoteImport = false;
                _settingsService.Save(notify: false);
            }

            // With skipImport set, each step still exports local items but applies no tombstones
            // and reads no remote files.
            var skipImport = syncSettings.SkipRemoteImport;
            var tombstones = LoadTombstones(syncRoot);

            bool clipsChanged = false;
            if (syncSettings.SyncClipHistory)
                clipsChanged = SyncClips(syncRoot, tombstones, skipImport);

            bool snippetsChanged = false;
            if (syncSettings.SyncSnippets)
            {
                // Both snippet steps run on the thread pool one after the other, not in parallel,
                // which keeps the folder-before-snippet order.
                var foldersChanged = await Task.Run(() => SyncSnippetFolders(syncRoot, tombstones, skipImport));
                var itemsChanged = await Task.Run(() => SyncSnippetItems(syncRoot, tombstones, skipImport));
                snippetsChanged = foldersChanged || itemsChanged;
                // Raised once for the whole pass, with flags telling which kinds changed.
                if (!skipImport && snippetsChanged)
                    SnippetImported?.Invoke(this, new SnippetSyncEventArgs { FoldersChanged = foldersChanged, ItemsChanged = itemsChanged });
            }

            // Runs even when import is skipped, so expired tombstones are pruned either way.
            CleanupTombstones(syncRoot, tombstones);

            // Thumbnails are filled in the background only when this pass imported, updated or
            // deleted local data, and the pass does not wait for them.
            if (!skipImport && syncSettings.SyncImages && (clipsChanged || snippetsChanged))
            {
                DebugLog.Log("[Sync] 有新内容, 执行缩略图补全");
                _ = Task.Run(() => PatchMissingThumbnailsAsync(syncRoot));
            }
            else
            {
                DebugLog.Log($"[Sync] 无新内容 (clips={clipsChanged}, snippets={snippetsChanged}), 跳过缩略图补全");
            }

            _lastSyncTime = DateTimeOffset.Now;
            DebugLog.Log($"[Sync] SyncNowAsync 完成 (clipsChanged={clipsChanged}, snippetsChanged={snippetsChanged})");
            SyncStatusChanged?.Invoke(this, "completed");
        }
        catch (Exception ex)
        {
            SyncStatusChanged?.Invoke(this, $"error:{ex.Message}");
        }
        finally
        {
            _isSyncing = false;
            _syncSemaphore.Release();
        }
    }

    /// <summary>
    /// Writes one clip's JSON to clips/&lt;id&gt;.json and copies its image into the shared images
    /// folder; file and folder clips are never exported. It writes over whatever the shared copy
    /// holds. SyncClips makes the newer-copy check before calling it.
    /// </summary>
    public void ExportClip(ClipItem item)
    {
        if (!IsEnabled()) return;
        var syncSettings = _settingsService.Settings.Sync;
        if (!syncSettings.SyncClipHistory) return;
        if (item.PrimaryType is ClipDataType.Files or ClipDataType.Folder) return;

        try
        {
            var syncRoot = GetSyncRootPath();
            if (string.IsNullOrEmpty(syncRoot)) return;

            var syncItem = ClipToSync(item);
            var fileName = Path.Combine(syncRoot, ClipsSubFolder, $"{item.Id}.json");
            var newJson = JsonSerializer.Serialize(syncItem, _jsonOptions);

            if (File.Exists(fileName))
            {
                var existingJson = File.ReadAllText(fileName);
                // Identical text leaves the file untouched, so nothing is written to the shared
                // folder for an unchanged clip.
                if (existingJson == newJson) return;
            }

            File.WriteAllText(fileName, newJson);

            // The image keeps its file name, which is what ImageFileName in the JSON refers to. It
            // is not copied when its path already is the shared path or when a file of that name
            // exists, since the copy never overwrites.
            if (syncSettings.SyncImages && !string.IsNullOrEmpty(item.ImagePath) && File.Exists(item.ImagePath))
            {
                var syncImagePath = Path.Combine(syncRoot, ImagesSubFolder, Path.GetFileName(item.ImagePath));
                if (!string.Equals(item.ImagePath, syncImagePath, StringComparison.OrdinalIgnoreCase)
                    && !File.Exists(syncImagePath))
                {
                    File.Copy(item.ImagePath, syncImagePath, overwrite: false);
                }
            }
        }
        catch (Exception) { }
    }

    public void ExportSnippet(SnippetItem item, string folderId)
    {
        if (!IsEnabled()) return;
        var syncSettings = _settingsService.Settings.Sync;
        if (!syncSettings.SyncSnippets) return;
        if (item.SnippetType is SnippetType.File or SnippetType.Folder) return;

        try
        {
            var syncRoot = GetSyncRootPath();
            if (string.IsNullOrEmpty(syncRoot)) return;

            var syncItem = SnippetToSync(item);
            var fileName = Path.Combine(syncRoot, SnippetsSubFolder, $"{item.Id}.json");
            var newJson = JsonSerializer.Serialize(syncItem, _jsonOptions);

            if (File.Exists(fileName))
            {
                var existingJson = File.ReadAllText(fileName);
                if (existingJson == newJson) return;
                // Another machine's shared copy that is newer or equal is left for the import, as in SyncClips.
                var existing = JsonSerializer.Deserialize<SyncSnippetItem>(existingJson, _jsonOptions);
                if (existing != null && item.UpdatedAt <= existing.UpdatedAt && existing.MachineId != syncItem.MachineId) return;
            }

            File.WriteAllText(fileName, newJson);

            if (syncSettings.SyncImages && !string.IsNullOrEmpty(item.ImagePath) && File.Exists(item.ImagePath))
            {
                var syncImagePath = Path.Combine(syncRoot, ImagesSubFolder, Path.GetFileName(item.ImagePath));
                if (!string.Equals(item.ImagePath, syncImagePath, StringComparison.OrdinalIgnoreCase)
                    && !File.Exists(syncImagePath))
                {
                    File.Copy(item.ImagePath, syncImagePath, overwrite: false);
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Writes folders/&lt;id&gt;.json. Identical text stops the write, and so does a copy from
    /// another machine that is at least as new: local UpdatedAt 100 against that machine's 100
    /// keeps the shared file.
    /// </summary>
    public void ExportSnippetFolder(SnippetFolder folder)
    {
        if (!IsEnabled()) return;
        var syncSettings = _settingsService.Settings.Sync;
        if (!syncSettings.SyncSnippets) return;

        try
        {
            var syncRoot = GetSyncRootPath();
            if (string.IsNullOrEmpty(syncRoot)) return;

            var syncFolder = FolderToSync(folder);
            var fileName = Path.Combine(syncRoot, FoldersSubFolder, $"{folder.Id}.json");
            var newJson = JsonSerializer.Serialize(syncFolder, _jsonOptions);

            if (File.Exists(fileName))
            {
                var existingJson = File.ReadAllText(fileName);
                if (existingJson == newJson) return;
                var existing = JsonSerializer.Deserialize<SyncSnippetFolder>(existingJson, _jsonOptions);
                if (existing != null && folder.UpdatedAt <= existing.UpdatedAt && existing.MachineId != syncFolder.MachineId) return;
            }

            File.WriteAllText(fileName, newJson);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Records the tombstone before removing the shared file. Watchers elsewhere ignore delete
    /// events, so the tombstone, applied by their next full sync, is what removes the clip there.
    /// </summary>
    public void NotifyClipDeleted(string clipId)
    {
        if (!IsEnabled()) return;
        WriteTombstone(clipId, "clip");
        DeleteSyncFile(ClipsSubFolder, clipId);
    }

    /// <summary>
    /// Same two steps as for a clip. The tombstone type decides which local store a full sync
    /// deletes from.
    /// </summary>
    public void NotifySnippetDeleted(string snippetId)
    {
        if (!IsEnabled()) return;
        WriteTombstone(snippetId, "snippet");
        DeleteSyncFile(SnippetsSubFolder, snippetId);
    }

    public void NotifySnippetFolderDeleted(string folderId)
    {
        if (!IsEnabled()) return;
        WriteTombstone(folderId, "folder");
        DeleteSyncFile(FoldersSubFolder, folderId);
    }

    /// <summary>
    /// Tombstones and deletes shared clip files in one batch, then removes images that no remaining
    /// clip or snippet file names. The list is loaded with throwOnError, so when it cannot be read
    /// the method ends before any file is deleted. An error on one clip file skips only that file.
    /// </summary>
    public void ClearSyncData(bool clearAllMachinesClips = false)
    {
        if (!IsEnabled()) return;
        try
        {
            var syncRoot = GetSyncRootPath();
            if (string.IsNullOrEmpty(syncRoot)) return;

            var machineId = _settingsService.Settings.Sync.MachineId;
            var tombstones = LoadTombstones(syncRoot, throwOnError: true);
            // One timestamp for the whole batch, in Unix seconds like every other tombstone.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var deletedImageFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var clipsDir = Path.Combine(syncRoot, ClipsSubFolder);
            if (Directory.Exists(clipsDir))
            {
                foreach (var file in Directory.GetFiles(clipsDir, "*.json"))
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        var syncItem = JsonSerializer.Deserialize<SyncClipItem>(json, _jsonOptions);
                        if (syncItem == null) continue;
                        // Unless every machine's clips are being cleared, only clips written by
                        // this machine are tombstoned and removed; snippets are left alone.
                        if (!clearAllMachinesClips && syncItem.MachineId != machineId) continue;

                        tombstones.Add(new SyncTombstone { Id = syncItem.Id, Type = "clip", DeletedAt = timestamp, MachineId = machineId });
                        if (!string.IsNullOrEmpty(syncItem.ImageFileName))
                            deletedImageFiles.Add(syncItem.ImageFileName);
                        File.Delete(file);
                    }
                    catch (Exception) { }
                }
            }

            var imagesDir = Path.Combine(syncRoot, ImagesSubFolder);
            // Runs only if a deleted clip had an image. Every remaining clip and snippet file is
            // read to build the set of names still in use, and only names outside it are deleted.
            // If a deleted clip named x.png but a snippet still names x.png, the file stays.
            if (Directory.Exists(imagesDir) && deletedImageFiles.Count > 0)
            {
                var referencedImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var jsonDir in new[] { ClipsSubFolder, SnippetsSubFolder })
                {
                    var dir = Path.Combine(syncRoot, jsonDir);
                    if (!Directory.Exists(dir)) continue;
                    foreach (var file in Directory.GetFiles(dir, "*.json"))
                    {
                        try
                        {
                            var json = File.ReadAllText(file);
                            if (jsonDir == ClipsSubFolder)
                            {
                                var item = JsonSerializer.Deserialize<SyncClipItem>(json, _jsonOptions);
                                if (!string.IsNullOrEmpty(item?.ImageFileName))
                                    referencedImages.Add(item.ImageFileName);
                            }
                            else
                            {
                                var item = JsonSerializer.Deserialize<SyncSnippetItem>(json, _jsonOptions);
                                if (!string.IsNullOrEmpty(item?.ImageFileName))
                                    referencedImages.Add(item.ImageFileName);
                            }
                        }
                        catch { }
                    }
                }

                foreach (var imgFile in deletedImageFiles)
                {
                    if (!referencedImages.Contains(imgFile))
                    {
                        // GetSyncImagePath rejects names with path parts, so only files inside the
                        // images folder are deleted here.
                        var path = GetSyncImagePath(syncRoot, imgFile);
                        if (path != null && File.Exists(path))
                        {
                            try { File.Delete(path); }
                            catch (Exception) { }
                        }
                    }
                }
            }

            SaveTombstones(syncRoot, tombstones);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns the first existing folder among these probes, in order: the OneDrive UserFolder
    /// registry value, each account's UserFolder under Accounts in the order the registry lists
    /// them, the OneDrive environment variable, and the OneDrive and "OneDrive - Personal" folders
    /// in the user profile. It returns null when none exists, and a registry error only moves on to
    /// the next probe.
    /// </summary>
    public string? DetectOneDrivePath()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive");
            var userFolder = key?.GetValue("UserFolder") as string;
            if (!string.IsNullOrEmpty(userFolder) && Directory.Exists(userFolder))
                return userFolder;
        }
        catch { }

        try
        {
            using var accountsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\OneDrive\Accounts");
            if (accountsKey != null)
            {
                foreach (var subKeyName in accountsKey.GetSubKeyNames())
                {
                    using var accountKey = accountsKey.OpenSubKey(subKeyName);
                    var userFolder = accountKey?.GetValue("UserFolder") as string;
                    if (!string.IsNullOrEmpty(userFolder) && Directory.Exists(userFolder))
                        return userFolder;
                }
            }
        }
        catch { }

        var oneDriveEnv = Environment.GetEnvironmentVariable("OneDrive");
        if (!string.IsNullOrEmpty(oneDriveEnv) && Directory.Exists(oneDriveEnv))
            return oneDriveEnv;

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var candidate in new[] { Path.Combine(userProfile, "OneDrive"), Path.Combine(userProfile, "OneDrive - Personal") })
        {
            if (Directory.Exists(candidate))
                return candidate;
        }

        return null;
    }

    #region 剪贴板同步

    /// <summary>
    /// Returns true only when the import half changed local data; exports never set it, and with
    /// skipImport the result is false. Export writes every non-file clip not named by any
    /// tombstone, unless another machine's shared copy is at least as new or the text is identical.
    /// Import deletes local clips named by clip tombstones, then matches other machines' files to
    /// local clips by DataHash, not by id.
    /// </summary>
    private bool SyncClips(string syncRoot, List<SyncTombstone> tombstones, bool skipImport = false)
    {
        bool hasChanges = false;
        var clipsDir = Path.Combine(syncRoot, ClipsSubFolder);
        var machineId = _settingsService.Settings.Sync.MachineId;
        // Built from tombstones of every type and used both to skip exporting an id and to skip
        // importing it.
        var deletedTombstoneIds = new HashSet<string>(tombstones.Select(t => t.Id));

        foreach (var clip in _dataService.GetClips().ToList())
        {
            if (clip.PrimaryType is ClipDataType.Files or ClipDataType.Folder) continue;
            // A clip deleted on another machine is not written back before its tombstone applies.
            if (deletedTombstoneIds.Contains(clip.Id.ToString())) continue;

            var filePath = Path.Combine(clipsDir, $"{clip.Id}.json");
            // An existing file goes through the checks below. If reading or parsing it throws,
            // control falls to ExportClip, which writes the local copy over it.
            if (File.Exists(filePath))
            {
                try
                {
                    var existingJson = File.ReadAllText(filePath);
                    var existing = JsonSerializer.Deserialize<SyncClipItem>(existingJson, _jsonOptions);
                    // Example: local UpdatedAt 100 against a shared copy at 120 from another
                    // machine is skipped and left for import. A copy stamped with this machine's
                    // id is rewritten whenever the text differs.
                    if (existing != null && clip.UpdatedAt <= existing.UpdatedAt && existing.MachineId != machineId)
                        continue;

                    var newJson = JsonSerializer.Serialize(ClipToSync(clip), _jsonOptions);
                    if (existingJson == newJson) continue;

                    File.WriteAllText(filePath, newJson);

                    if (_settingsService.Settings.Sync.SyncImages && !string.IsNullOrEmpty(clip.ImagePath) && File.Exists(clip.ImagePath))
                    {
                        var syncImagePath = Path.Combine(syncRoot, ImagesSubFolder, Path.GetFileName(clip.ImagePath));
                        if (!string.Equals(clip.ImagePath, syncImagePath, StringComparison.OrdinalIgnoreCase)
                            && !File.Exists(syncImagePath))
                        {
                            File.Copy(clip.ImagePath, syncImagePath, overwrite: false);
                        }
                    }
                    continue;
                }
                catch { }
            }

            ExportClip(clip);
        }

        if (skipImport) return hasChanges;

        // Only tombstones typed clip are applied to clips here.
        var clipTombstoneIds = new HashSet<string>(tombstones.Where(t => t.Type == "clip").Select(t => t.Id));
        foreach (var id in clipTombstoneIds)
        {
            if (_dataService.GetClipById(id) != null)
            {
                // Only clips still present locally count, so a tombstone applied in an earlier
                // pass does not report a change again.
                _dataService.DeleteClip(id);
                hasChanges = true;
            }
        }

        if (!Directory.Exists(clipsDir)) return hasChanges;

        foreach (var file in Directory.GetFiles(clipsDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var syncItem = JsonSerializer.Deserialize<SyncClipItem>(json, _jsonOptions);
                if (syncItem == null) continue;
                // Files stamped with this machine's id are its own exports and are never imported
                // back.
                if (syncItem.MachineId == machineId) continue;
                if (deletedTombstoneIds.Contains(syncItem.Id)) continue;

                ClipItem? existing = null;
                if (!string.IsNullOrEmpty(syncItem.DataHash))
                    existing = _dataService.GetClipByHash(syncItem.DataHash);

                if (existing != null)
                {
                    // The merge only raises values. UseCount takes the larger count, and pinning
                    // is copied only from unpinned to pinned, so a remote unpin or edited text is
                    // not taken over. UpdatedAt is stored either way, so the same file is not
                    // merged again. For example, local UseCount 3 against remote 5 becomes 5 and
                    // fires ClipImported, while remote 2 keeps 3 and fires nothing.
                    if (syncItem.UpdatedAt > existing.UpdatedAt)
                    {
                        bool hasRealChange = false;
                        if (syncItem.UseCount > existing.UseCount)
                        {
                            existing.UseCount = syncItem.UseCount;
                            hasRealChange = true;
                        }
                        if (syncItem.IsPinned && !existing.IsPinned)
                        {
                            existing.IsPinned = true;
                            hasRealChange = true;
                        }
                        existing.UpdatedAt = syncItem.UpdatedAt;
                        if (hasRealChange)
                        {
                            _dataService.UpdateClip(existing);
                            ClipImported?.Invoke(this, existing);
                            hasChanges = true;
                        }
                        else
                        {
                            _dataService.UpdateClip(existing);
                        }
                    }
                }
                else
                {
                    // A new clip keeps the remote id when it parses as an ObjectId.
                    // PrepareClipImage points it at the shared image before UpsertClip stores it.
                    var newClip = SyncToClip(syncItem);
                    if (newClip != null)
                    {
                        PrepareClipImage(syncItem, newClip);
                        _dataService.UpsertClip(newClip);
                        ClipImported?.Invoke(this, newClip);
                        hasChanges = true;
                    }
                }
            }
            catch (Exception) { }
        }

        return hasChanges;
    }

    #endregion

    #region 文本块同步

    /// <summary>
    /// Exports each local folder without a folder tombstone through ExportSnippetFolder. Unless
    /// import is skipped, it then deletes local folders named by folder tombstones and imports
    /// other machines' folder files, matched by id. Returns true when the import half changed
    /// anything.
    /// </summary>
    private bool SyncSnippetFolders(string syncRoot, List<SyncTombstone> tombstones, bool skipImport = false)
    {
        bool hasChanges = false;
        var foldersDir = Path.Combine(syncRoot, FoldersSubFolder);
        var machineId = _settingsService.Settings.Sync.MachineId;
        var deletedFolderIds = new HashSet<string>(
            tombstones.Where(t => t.Type == "folder").Select(t => t.Id));

        foreach (var folder in _dataService.GetFolders().ToList())
            if (!deletedFolderIds.Contains(folder.Id.ToString()))
                ExportSnippetFolder(folder);

        if (skipImport) return hasChanges;

        foreach (var id in deletedFolderIds)
        {
            // Tombstone ids that are not valid ObjectIds are ignored.
            var folderId = TryParseObjectId(id);
            if (folderId == null) continue;
            var local = _dataService.GetFolders().FirstOrDefault(f => f.Id == folderId);
            if (local != null)
            {
                _dataService.DeleteFolder(id);
                hasChanges = true;
            }
        }

        if (!Directory.Exists(foldersDir)) return hasChanges;

        foreach (var file in Directory.GetFiles(foldersDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var syncFolder = JsonSerializer.Deserialize<SyncSnippetFolder>(json, _jsonOptions);
                if (syncFolder == null) continue;
                if (syncFolder.MachineId == machineId) continue;
                if (deletedFolderIds.Contains(syncFolder.Id)) continue;

                var folderId = TryParseObjectId(syncFolder.Id);
                if (folderId == null) continue;

                var local = _dataService.GetFolders().FirstOrDefault(f => f.Id == folderId);
                if (local != null)
                {
                    // A remote folder replaces title and enabled state only when it was renamed
                    // later than the local one.
                    if (syncFolder.UpdatedAt > local.UpdatedAt)
                    {
                        local.Title = syncFolder.Title;
                        local.IsEnabled = syncFolder.IsEnabled;
                        local.UpdatedAt = syncFolder.UpdatedAt;
                        _dataService.UpdateFolder(local);
                        hasChanges = true;
                    }
                }
                else
                {
                    // A new folder keeps the remote id, so snippets from that machine can find it
                    // by FolderId.
                    var newFolder = SyncToSnippetFolder(syncFolder);
                    if (newFolder != null) { _dataService.CreateFolder(newFolder); hasChanges = true; }
                }
            }
            catch (Exception) { }
        }

        return hasChanges;
    }

    /// <summary>
    /// Exports each snippet of each local folder, skipping those named by snippet tombstones. It
    /// then applies snippet tombstones and imports other machines' snippets, matched by id.
    /// </summary>
    private bool SyncSnippetItems(string syncRoot, List<SyncTombstone> tombstones, bool skipImport = false)
    {
        bool hasChanges = false;
        var snippetsDir = Path.Combine(syncRoot, SnippetsSubFolder);
        var machineId = _settingsService.Settings.Sync.MachineId;
        var deletedSnippetIds = new HashSet<string>(
            tombstones.Where(t => t.Type == "snippet").Select(t => t.Id));

        foreach (var folder in _dataService.GetFolders().ToList())
        {
            var snippets = _dataService.GetSnippets(folder.Id.ToString()).ToList();
            foreach (var item in snippets)
                if (!deletedSnippetIds.Contains(item.Id.ToString()))
                    ExportSnippet(item, folder.Id.ToString());
        }

        if (skipImport) return hasChanges;

        foreach (var id in deletedSnippetIds)
        {
            var local = _dataService.GetSnippet(id);
            if (local != null)
            {
                _dataService.DeleteSnippet(id);
                hasChanges = true;
            }
        }

        if (!Directory.Exists(snippetsDir)) return hasChanges;

        foreach (var file in Directory.GetFiles(snippetsDir, "*.json"))
        {
            try
            {
                var json = File.ReadAllText(file);
                var syncItem = JsonSerializer.Deserialize<SyncSnippetItem>(json, _jsonOptions);
                if (syncItem == null) continue;
                if (syncItem.MachineId == machineId) continue;
                if (deletedSnippetIds.Contains(syncItem.Id)) continue;
                // File and folder snippets are skipped here as well as in the single-file import; they hold
                // machine-specific paths.
                if ((SnippetType)syncItem.SnippetType is SnippetType.File or SnippetType.Folder) continue;
                if (TryParseObjectId(syncItem.Id) == null) continue;

                var local = _dataService.GetSnippet(syncItem.Id);
                if (local != null)
                {
                    // A newer remote copy replaces title, content, enabled state and hot key, and
                    // raises UseCount to the larger value. UpdatedAt is stored either way, but
                    // hasChanges is set only when a field differed. Example: remote UpdatedAt 200
                    // over local 150, with the same text but UseCount 7 against 4, sets 7 and
                    // reports a change.
                    if (syncItem.UpdatedAt > local.UpdatedAt)
                    {
                        bool changed = false;
                        if (local.Title != syncItem.Title) { local.Title = syncItem.Title; changed = true; }
                        if (local.Content != syncItem.Content) { local.Content = syncItem.Content; changed = true; }
                        if (local.IsEnabled != syncItem.IsEnabled) { local.IsEnabled = syncItem.IsEnabled; changed = true; }
                        if (local.UseCount < syncItem.UseCount) { local.UseCount = syncItem.UseCount; changed = true; }
                        if (local.HotKey != syncItem.HotKey) { local.HotKey = syncItem.HotKey; changed = true; }
                        local.UpdatedAt = syncItem.UpdatedAt;
                        if (changed)
                        {
                            _dataService.UpdateSnippet(local);
                            hasChanges = true;
                        }
                        else
                        {
                            _dataService.UpdateSnippet(local);
                        }
                    }
                }
                else
                {
                    // A new snippet is imported only into an existing local folder. Otherwise its
                    // file stays and is tried again on each later sync, so it comes in once its
                    // folder has arrived.
                    var folderId = TryParseObjectId(syncItem.FolderId);
                    if (folderId == null) continue;
                    var folder = _dataService.GetFolders().FirstOrDefault(f => f.Id == folderId);
                    if (folder == null) continue;

                    // SyncToSnippetItem already sets the shared image path. PrepareSnippetImage
                    // sets it again when image sync is on and adds a thumbnail if the file is
                    // present.
                    var snippet = SyncToSnippetItem(syncItem, syncRoot);
                    if (snippet != null)
                    {
                        PrepareSnippetImage(syncItem, snippet);
                        _dataService.CreateSnippet(snippet);
                        hasChanges = true;
                    }
                }
            }
            catch (Exception) { }
        }

        return hasChanges;
    }

    #endregion

    #region 序列化/反序列化

    /// <summary>
    /// Maps a clip to its shared form. Enums become integers, and the image is named by file name
    /// only, which receivers resolve inside the shared images folder. The current machine id marks
    /// this machine as the writer. ThumbnailPath is not shared; each receiver makes its own
    /// thumbnail.
    /// </summary>
    private SyncClipItem ClipToSync(ClipItem item)
    {
        var machineId = _settingsService.Settings.Sync.MachineId;
        return new SyncClipItem
        {
            Id = item.Id.ToString(),
            DataHash = item.DataHash,
            PrimaryType = (int)item.PrimaryType,
            Title = item.Title,
            TextContent = item.TextContent,
            RtfContent = item.RtfContent,
            HtmlContent = item.HtmlContent,
            ImageFileName = !string.IsNullOrEmpty(item.ImagePath) ? Path.GetFileName(item.ImagePath) : null,
            Urls = item.Urls,
            CreatedAt = item.CreatedAt,
            UpdatedAt = item.UpdatedAt,
            UseCount = item.UseCount,
            IsPinned = item.IsPinned,
            SourceApp = item.SourceApp,
            IsColorCode = item.IsColorCode,
            ColorValue = item.ColorValue,
            MachineId = machineId
        };
    }

    /// <summary>
    /// Builds a local clip from the shared form, replacing a remote id that is not a valid ObjectId
    /// with a new one. Image and thumbnail paths are left for PrepareClipImage.
    /// </summary>
    private ClipItem? SyncToClip(SyncClipItem syncItem)
    {
        return new ClipItem
        {
            Id = TryParseObjectId(syncItem.Id) ?? ObjectId.NewObjectId(),
            DataHash = syncItem.DataHash,
            PrimaryType = (ClipDataType)syncItem.PrimaryType,
            Title = syncItem.Title,
            TextContent = syncItem.TextContent,
            RtfContent = syncItem.RtfContent,
            HtmlContent = syncItem.HtmlContent,
            Urls = syncItem.Urls,
            CreatedAt = syncItem.CreatedAt,
            UpdatedAt = syncItem.UpdatedAt,
            UseCount = syncItem.UseCount,
            IsPinned = syncItem.IsPinned,
            SourceApp = syncItem.SourceApp,
            IsColorCode = syncItem.IsColorCode,
            ColorValue = syncItem.ColorValue
        };
    }

    /// <summary>
    /// Stamps the folder with this machine's id. The folder's snippets are not included; each is
    /// written to its own file.
    /// </summary>
    private SyncSnippetFolder FolderToSync(SnippetFolder folder)
    {
        var machineId = _settingsService.Settings.Sync.MachineId;
        return new SyncSnippetFolder
        {
            Id = folder.Id.ToString(),
            Index = folder.Index,
            IsEnabled = folder.IsEnabled,
            Title = folder.Title,
            CreatedAt = folder.CreatedAt,
            HotKey = folder.HotKey,
            MachineId = machineId,
            UpdatedAt = folder.UpdatedAt
        };
    }

    private SnippetFolder? SyncToSnippetFolder(SyncSnippetFolder syncFolder)
    {
        return new SnippetFolder
        {
            Id = TryParseObjectId(syncFolder.Id) ?? ObjectId.NewObjectId(),
            Index = syncFolder.Index,
            IsEnabled = syncFolder.IsEnabled,
            Title = syncFolder.Title,
            CreatedAt = syncFolder.CreatedAt,
            UpdatedAt = syncFolder.UpdatedAt,
            HotKey = syncFolder.HotKey
        };
    }

    /// <summary>
    /// As in ClipToSync, the image goes by file name only, the writer is marked by this machine's
    /// id, and ThumbnailPath stays local.
    /// </summary>
    private SyncSnippetItem SnippetToSync(SnippetItem item)
    {
        var machineId = _settingsService.Settings.Sync.MachineId;
        return new SyncSnippetItem
        {
            Id = item.Id.ToString(),
            FolderId = item.FolderId.ToString(),
            Index = item.Index,
            IsEnabled = item.IsEnabled,
            Title = item.Title,
            Content = item.Content,
            SnippetType = (int)item.SnippetType,
            ImageFileName = !string.IsNullOrEmpty(item.ImagePath) ? Path.GetFileName(item.ImagePath) : null,
            FilePaths = item.FilePaths,
            CreatedAt = item.CreatedAt,
            UpdatedAt = item.UpdatedAt,
            UseCount = item.UseCount,
            HotKey = item.HotKey,
            MachineId = machineId
        };
    }

    /// <summary>
    /// When syncRoot is given, the image path points into the shared images folder as soon as the
    /// name passes GetSyncImagePath, whether or not the file has arrived yet.
    /// </summary>
    private SnippetItem? SyncToSnippetItem(SyncSnippetItem syncItem, string? syncRoot = null)
    {
        var item = new SnippetItem
        {
            Id = TryParseObjectId(syncItem.Id) ?? ObjectId.NewObjectId(),
            FolderId = TryParseObjectId(syncItem.FolderId) ?? ObjectId.Empty,
            Index = syncItem.Index,
            IsEnabled = syncItem.IsEnabled,
            Title = syncItem.Title,
            Content = syncItem.Content,
            SnippetType = (SnippetType)syncItem.SnippetType,
            CreatedAt = syncItem.CreatedAt,
            UpdatedAt = syncItem.UpdatedAt,
            UseCount = syncItem.UseCount,
            HotKey = syncItem.HotKey
        };
        if (!string.IsNullOrEmpty(syncRoot) && GetSyncImagePath(syncRoot, syncItem.ImageFileName) is { } syncImagePath)
            item.ImagePath = syncImagePath;
        return item;
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// Points a new clip at its shared image even before the image file arrives. A thumbnail is
    /// made now only if the file exists and is not empty. Otherwise PatchClipImageAsync makes it
    /// when the watcher sees the image, or PatchMissingThumbnailsAsync does after a later sync. A
    /// thumbnail failure leaves the clip without one.
    /// </summary>
    private void PrepareClipImage(SyncClipItem syncItem, ClipItem newClip)
    {
        if (string.IsNullOrEmpty(syncItem.ImageFileName)) return;
        if (!_settingsService.Settings.Sync.SyncImages) return;

        var syncRoot = GetSyncRootPath();
        if (string.IsNullOrEmpty(syncRoot)) return;

        var imagePath = GetSyncImagePath(syncRoot, syncItem.ImageFileName);
        if (imagePath == null) return;
        newClip.ImagePath = imagePath;

        if (File.Exists(imagePath))
        {
            try
            {
                var imageData = File.ReadAllBytes(imagePath);
                if (imageData.Length == 0) return;
                var thumbnailPath = _dataService.SaveThumbnail(imageData, _settingsService.Settings.ThumbnailWidth, _settingsService.Settings.ThumbnailHeight);
                newClip.ThumbnailPath = thumbnailPath;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Same steps as PrepareClipImage for a new snippet. PatchSnippetImageAsync and
    /// PatchMissingThumbnailsAsync fill in a thumbnail when the image arrives later.
    /// </summary>
    private void PrepareSnippetImage(SyncSnippetItem syncItem, SnippetItem snippet)
    {
        if (string.IsNullOrEmpty(syncItem.ImageFileName)) return;
        if (!_settingsService.Settings.Sync.SyncImages) return;

        var syncRoot = GetSyncRootPath();
        if (string.IsNullOrEmpty(syncRoot)) return;

        var imagePath = GetSyncImagePath(syncRoot, syncItem.ImageFileName);
        if (imagePath == null) return;
        snippet.ImagePath = imagePath;

        if (File.Exists(imagePath))
        {
            try
            {
                var imageData = File.ReadAllBytes(imagePath);
                if (imageData.Length == 0) return;
                var thumbnailPath = _dataService.SaveThumbnail(imageData, _settingsService.Settings.ThumbnailWidth, _settingsService.Settings.ThumbnailHeight);
                snippet.ThumbnailPath = thumbnailPath;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Runs when the watcher sees an image file. It looks up a snippet by the image's file name
    /// and, if that snippet has no thumbnail on disk, reads the image with retries, because a file
    /// still being copied in may be locked or empty.
    /// </summary>
    private async Task PatchSnippetImageAsync(string imagePath)
    {
        if (!_settingsService.Settings.Sync.SyncImages) return;
        try
        {
            if (!File.Exists(imagePath)) return;

            var fileName = Path.GetFileName(imagePath);
            var snippet = _dataService.GetSnippetByImageFileName(fileName);
            if (snippet == null) return;
            if (!string.IsNullOrEmpty(snippet.ThumbnailPath) && File.Exists(snippet.ThumbnailPath)) return;

            byte[]? imageData = null;
            // Five attempts, each followed after a failed or empty read by a wait of 200, 500,
            // 1000, 2000 or 3000 ms. A file that never becomes readable is given up after about
            // 6.7 seconds.
            var delaysMs = new[] { 200, 500, 1000, 2000, 3000 };
            foreach (var delay in delaysMs)
            {
                try
                {
                    imageData = await File.ReadAllBytesAsync(imagePath);
                    if (imageData.Length > 0) break;
                }
                catch (IOException)
                {
                    imageData = null;
                }
                await Task.Delay(delay);
            }
            if (imageData == null || imageData.Length == 0) return;

            snippet.ImagePath = imagePath;
            snippet.ThumbnailPath = _dataService.SaveThumbnail(imageData,
                _settingsService.Settings.ThumbnailWidth, _settingsService.Settings.ThumbnailHeight);
            _dataService.UpdateSnippet(snippet);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Appends one tombstone, stamped in Unix seconds with this machine's id, by reading and
    /// rewriting the whole list. If the list cannot be read, nothing is written.
    /// </summary>
    private void WriteTombstone(string id, string type)
    {
        try
        {
            var syncRoot = GetSyncRootPath();
            if (string.IsNullOrEmpty(syncRoot)) return;

            var tombstones = LoadTombstones(syncRoot, throwOnError: true);
            tombstones.Add(new SyncTombstone
            {
                Id = id,
                Type = type,
                DeletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                MachineId = _settingsService.Settings.Sync.MachineId
            });
            SaveTombstones(syncRoot, tombstones);
        }
        catch (Exception) { }
    }

    private List<SyncTombstone> LoadTombstones(string syncRoot, bool throwOnError = false)
    {
        var file = Path.Combine(syncRoot, TombstonesFile);
        if (!File.Exists(file)) return new List<SyncTombstone>();
        try
        {
            // A missing or unreadable tombstone file is read as an empty list, so one bad file
            // does not stop a sync; a caller that saves the list back asks for the error instead,
            // so a file that is locked or partly written is not overwritten with its own entries.
            return JsonSerializer.Deserialize<List<SyncTombstone>>(File.ReadAllText(file), _jsonOptions) ?? new();
        }
        catch when (!throwOnError) { return new List<SyncTombstone>(); }
    }

    /// <summary>
    /// Writes the whole list at once. Exceptions reach the caller.
    /// </summary>
    private void SaveTombstones(string syncRoot, List<SyncTombstone> tombstones)
    {
        var file = Path.Combine(syncRoot, TombstonesFile);
        var json = JsonSerializer.Serialize(tombstones, _jsonOptions);
        File.WriteAllText(file, json);
    }

    private void CleanupTombstones(string syncRoot, List<SyncTombstone> tombstones)
    {
        // Tombstones are kept for TombstoneRetentionDays (30) days and compared in Unix seconds; a
        // machine that stays offline for longer may bring a deleted item back. The file is read
        // again before saving, so a tombstone written by a delete during this sync is kept.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-TombstoneRetentionDays).ToUnixTimeSeconds();
        // The file is rewritten only when the list read at the start of this sync holds an expired
        // entry. The cutoff is now minus 2,592,000 seconds, and an entry exactly at the cutoff is
        // dropped.
        if (tombstones.Any(t => t.DeletedAt <= cutoff))
            SaveTombstones(syncRoot, LoadTombstones(syncRoot, throwOnError: true).Where(t => t.DeletedAt > cutoff).ToList());
    }

    /// <summary>
    /// The same test Start applies: sync is on and a folder is chosen.
    /// </summary>
    private bool IsEnabled()
    {
        var sync = _settingsService.Settings.Sync;
        return sync.Enabled && !string.IsNullOrEmpty(sync.SyncFolderPath);
    }

    /// <summary>
    /// Shared data lives in a fixed subfolder, SyncRootFolder, of the chosen folder.
    /// </summary>
    private string? GetSyncRootPath()
    {
        var basePath = _settingsService.Settings.Sync.SyncFolderPath;
        if (string.IsNullOrEmpty(basePath)) return null;
        return Path.Combine(basePath, SyncRootFolder);
    }

    /// <summary>
    /// Accepts only a bare file name, so a name read from a shared file cannot point outside the
    /// images folder. It returns null for empty names, "." and "..".
    /// </summary>
    private static string? GetSyncImagePath(string syncRoot, string? imageFileName)
    {
        if (string.IsNullOrEmpty(imageFileName)) return null;
        // Example: "a.png" passes, while "..\a.png" or "sub/a.png" fail, because GetFileName
        // returns only "a.png" for them.
        if (imageFileName is "." or ".." || imageFileName != Path.GetFileName(imageFileName)) return null;
        return Path.Combine(syncRoot, ImagesSubFolder, imageFileName);
    }

    /// <summary>
    /// CreateDirectory does nothing for a folder that exists, so this can run at every Start and
    /// sync.
    /// </summary>
    private void EnsureSyncDirectories(string syncRoot)
    {
        Directory.CreateDirectory(syncRoot);
        Directory.CreateDirectory(Path.Combine(syncRoot, ClipsSubFolder));
        Directory.CreateDirectory(Path.Combine(syncRoot, SnippetsSubFolder));
        Directory.CreateDirectory(Path.Combine(syncRoot, FoldersSubFolder));
        Directory.CreateDirectory(Path.Combine(syncRoot, ImagesSubFolder));
    }

    private void EnsureMachineId()
    {
        var sync = _settingsService.Settings.Sync;
        if (string.IsNullOrEmpty(sync.MachineId))
        {
            // The id is the machine name, an underscore and GUID hex digits, cut to 32 characters:
            // a machine named PC1 gets PC1_ followed by 28 hex digits. It is saved without raising
            // SettingsChanged.
            sync.MachineId = $"{Environment.MachineName}_{Guid.NewGuid():N}".Substring(0, 32);
            _settingsService.Save(notify: false);
        }
    }

    private void DeleteSyncFile(string subFolder, string id)
    {
        try
        {
            var syncRoot = GetSyncRootPath();
            if (string.IsNullOrEmpty(syncRoot)) return;
            var file = Path.Combine(syncRoot, subFolder, $"{id}.json");
            if (File.Exists(file))
                File.Delete(file);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Any exception from the ObjectId constructor yields null. Callers treat null as a record to
    /// skip or, when building a new item, as a cue to make a fresh id.
    /// </summary>
    private static ObjectId? TryParseObjectId(string? id)
    {
        try { return new ObjectId(id); }
        catch { return null; }
    }

    #endregion

    #region SyncNowAsync + 文件监听

    /// <summary>
    /// Runs on a timer thread and does not wait. A tick that overlaps a running sync returns at
    /// once through the semaphore.
    /// </summary>
    private void OnSyncTimerElapsed(object? state)
    {
        _ = SyncNowAsync();
    }

    /// <summary>
    /// Watches the whole shared tree, subfolders included, for created, changed and deleted files.
    /// If setup fails, the error is swallowed and only the timer keeps syncing.
    /// </summary>
    private void StartWatching(string syncRoot)
    {
        try
        {
            _watcher?.Dispose();
            _watcher = new FileSystemWatcher(syncRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes
                             | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            _watcher.Created += OnSyncFileChanged;
            _watcher.Changed += OnSyncFileChanged;
            _watcher.Deleted += OnSyncFileChanged;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Called on watcher threads. It drops everything during a full sync, then drops further events
    /// for the same path within 3 seconds of the last handled one. Events at 0 s and 1.2 s give one
    /// import, and a third at 3.5 s is handled. Image files go to both thumbnail patchers, which
    /// look up a clip or snippet by file name. Other JSON files go to ImportSingleFileAsync, except
    /// the tombstone list, which waits for the next full sync.
    /// </summary>
    private void OnSyncFileChanged(object sender, FileSystemEventArgs e)
    {
        if (_isSyncing) return;

        DebugLog.Log($"[FSW] 文件变化: {e.ChangeType} {Path.GetFileName(e.FullPath)}");

        lock (_lastEventTimesLock)
        {
            var now = DateTime.UtcNow;
            if (_lastEventTimes.TryGetValue(e.FullPath, out var lastTime))
            {
                if ((now - lastTime).TotalMilliseconds < 3000) return;
            }
            _lastEventTimes[e.FullPath] = now;
        }

        var ext = Path.GetExtension(e.FullPath).ToLowerInvariant();
        if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".webp")
        {
            _ = PatchClipImageAsync(e.FullPath);
            _ = PatchSnippetImageAsync(e.FullPath);
            return;
        }

        if (!e.FullPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return;
        if (e.FullPath.EndsWith(TombstonesFile, StringComparison.OrdinalIgnoreCase)) return;

        _ = ImportSingleFileAsync(e.FullPath, e.ChangeType);
    }

    /// <summary>
    /// Watcher counterpart of PrepareClipImage, for clips imported before their image arrived. It
    /// looks up the clip by the image's file name and, if its thumbnail is missing, reads the image
    /// with the same retry timings as PatchSnippetImageAsync and makes one.
    /// </summary>
    private async Task PatchClipImageAsync(string imagePath)
    {
        if (!_settingsService.Settings.Sync.SyncImages) return;
        try
        {
            if (!File.Exists(imagePath)) return;

            var fileName = Path.GetFileName(imagePath);
            var clip = _dataService.GetClipByImageFileName(fileName);
            if (clip == null) return;
            if (!string.IsNullOrEmpty(clip.ThumbnailPath) && File.Exists(clip.ThumbnailPath))
                return;

            byte[]? imageData = null;
            var delaysMs = new[] { 200, 500, 1000, 2000, 3000 };
            foreach (var delay in delaysMs)
            {
                try
                {
                    imageData = await File.ReadAllBytesAsync(imagePath);
                    if (imageData.Length > 0) break;
                }
                catch (IOException)
                {
                    imageData = null;
                }
                await Task.Delay(delay);
            }
            if (imageData == null || imageData.Length == 0) return;

            var thumbnailPath = _dataService.SaveThumbnail(imageData,
                _settingsService.Settings.ThumbnailWidth, _settingsService.Settings.ThumbnailHeight);

            // The paths are set before the database update below; the event is raised on the
            // dispatcher thread.
            clip.ImagePath = imagePath;
            clip.ThumbnailPath = thumbnailPath;
            App.MainWindow?.DispatcherQueue.TryEnqueue(() =>
            {
                ClipImported?.Invoke(this, clip);
            });

            _dataService.UpdateClip(clip);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Background pass after a sync that changed data. It makes thumbnails for clips and snippets
    /// whose image exists but whose thumbnail is missing. Clip updates are announced through
    /// ClipImported on the dispatcher, snippet updates raise no event, and a failure on one item
    /// skips only that item.
    /// </summary>
    private async Task PatchMissingThumbnailsAsync(string syncRoot)
    {
        try
        {
            var imagesDir = Path.Combine(syncRoot, ImagesSubFolder);
            if (!Directory.Exists(imagesDir)) return;

            var thumbWidth = _settingsService.Settings.ThumbnailWidth;
            var thumbHeight = _settingsService.Settings.ThumbnailHeight;

            var clips = _dataService.GetClips().ToList();
            // The clip loop runs only if at least one clip needs a thumbnail; the snippet pass
            // walks every folder regardless.
            if (clips.Count(c => !string.IsNullOrEmpty(c.ImagePath) && (string.IsNullOrEmpty(c.ThumbnailPath) || !File.Exists(c.ThumbnailPath))) > 0)
            {
                foreach (var clip in clips)
                {
                    if (string.IsNullOrEmpty(clip.ImagePath)) continue;
                    if (!string.IsNullOrEmpty(clip.ThumbnailPath) && File.Exists(clip.ThumbnailPath)) continue;
                    if (!File.Exists(clip.ImagePath)) continue;
                    try
                    {
                        var imageData = await File.ReadAllBytesAsync(clip.ImagePath);
                        if (imageData.Length == 0) continue;
                        var thumbnailPath = _dataService.SaveThumbnail(imageData, thumbWidth, thumbHeight);

                        clip.ThumbnailPath = thumbnailPath;
                        App.MainWindow?.DispatcherQueue.TryEnqueue(() =>
                        {
                            ClipImported?.Invoke(this, clip);
                        });

                        _dataService.UpdateClip(clip);
                    }
                    catch (Exception) { }
                }
            }

            var folders = _dataService.GetFolders().ToList();
            foreach (var folder in folders)
            {
                var snippets = _dataService.GetSnippets(folder.Id.ToString()).ToList();
                foreach (var snippet in snippets)
                {
                    if (string.IsNullOrEmpty(snippet.ImagePath)) continue;
                    if (!string.IsNullOrEmpty(snippet.ThumbnailPath) && File.Exists(snippet.ThumbnailPath)) continue;
                    if (!File.Exists(snippet.ImagePath)) continue;
                    try
                    {
                        var imageData = await File.ReadAllBytesAsync(snippet.ImagePath);
                        if (imageData.Length == 0) continue;
                        var thumbnailPath = _dataService.SaveThumbnail(imageData, thumbWidth, thumbHeight);

                        snippet.ThumbnailPath = thumbnailPath;

                        _dataService.UpdateSnippet(snippet);
                    }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Imports one changed JSON file between full syncs. Delete events are ignored, since
    /// tombstones carry deletions. A disposed service, disabled sync or skipped remote import stops
    /// it early.
    /// </summary>
    private async Task ImportSingleFileAsync(string fullPath, WatcherChangeTypes changeType)
    {
        try
        {
            if (_isDisposed || !IsEnabled()) return;
            if (_settingsService.Settings.Sync.SkipRemoteImport) return;

            var syncRoot = GetSyncRootPath();
            if (string.IsNullOrEmpty(syncRoot)) return;

            var machineId = _settingsService.Settings.Sync.MachineId;

            if (changeType == WatcherChangeTypes.Deleted) return;

            string? json = null;
            // Six reads, each followed after a failed or empty read by a wait of 100, 300, 500,
            // 1000, 2000 or 3000 ms, about 6.9 seconds in all. This covers a file still being
            // written or locked, and a file that disappears ends the attempt.
            var delaysMs = new[] { 100, 300, 500, 1000, 2000, 3000 };
            foreach (var delay in delaysMs)
            {
                if (!File.Exists(fullPath)) return;
                try
                {
                    json = await File.ReadAllTextAsync(fullPath);
                    if (!string.IsNullOrWhiteSpace(json)) break;
                }
                catch (IOException)
                {
                }
                await Task.Delay(delay);
            }
            // Text that stays empty is not parsed. A full sync is started 15 seconds later
            // instead, and it returns at once if another sync holds the semaphore.
            if (string.IsNullOrWhiteSpace(json))
            {
                _ = Task
                    .Delay(TimeSpan.FromSeconds(15))
                    .ContinueWith(_ => SyncNowAsync());
                return;
            }

            // The first path segment below the sync root picks the handler: clips\<id>.json gives
            // clips, while a file directly in the root has one segment and is ignored. Segments
            // are lowered so names match in any case. Each type is imported only while its sync
            // option is on.
            var relativePath = Path.GetRelativePath(syncRoot, fullPath);
            var parts = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (parts.Length < 2) return;

            var folder = parts[0].ToLowerInvariant();
            var sync = _settingsService.Settings.Sync;

            switch (folder)
            {
                case ClipsSubFolder when sync.SyncClipHistory:
                    await ImportSingleClip(json, machineId);
                    break;
                case SnippetsSubFolder when sync.SyncSnippets:
                    ImportSingleSnippet(json, machineId);
                    break;
                case FoldersSubFolder when sync.SyncSnippets:
                    ImportSingleFolder(json, machineId);
                    break;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Same merge as the import half of SyncClips, for one file. It skips files written by this
    /// machine or named by a tombstone, matches by DataHash, and raises ClipImported only for a new
    /// clip or a raised count or pin.
    /// </summary>
    private async Task ImportSingleClip(string json, string machineId)
    {
        var syncItem = JsonSerializer.Deserialize<SyncClipItem>(json, _jsonOptions);
        if (syncItem == null) return;
        if (syncItem.MachineId == machineId) return;

        if (HasTombstone(syncItem.Id)) return;

        ClipItem? existing = null;
        if (!string.IsNullOrEmpty(syncItem.DataHash))
            existing = _dataService.GetClipByHash(syncItem.DataHash);

        if (existing != null)
        {
            if (syncItem.UpdatedAt > existing.UpdatedAt)
            {
                bool hasRealChange = false;
                if (syncItem.UseCount > existing.UseCount)
                {
                    existing.UseCount = syncItem.UseCount;
                    hasRealChange = true;
                }
                if (syncItem.IsPinned && !existing.IsPinned)
                {
                    existing.IsPinned = true;
                    hasRealChange = true;
                }
                existing.UpdatedAt = syncItem.UpdatedAt;
                if (hasRealChange)
                {
                    _dataService.UpdateClip(existing);
                    DebugLog.Log($"[FSW] ImportSingleClip: 远端 clip {syncItem.Id[..8]} 有实际变化, 触发 ClipImported");
                    ClipImported?.Invoke(this, existing);
                }
                else
                {
                    _dataService.UpdateClip(existing);
                }
            }
        }
        else
        {
            var newClip = SyncToClip(syncItem);
            if (newClip != null)
            {
                PrepareClipImage(syncItem, newClip);
                _dataService.UpsertClip(newClip);
                DebugLog.Log($"[FSW] ImportSingleClip: 新 clip {syncItem.Id[..8]} 导入, 触发 ClipImported");
                ClipImported?.Invoke(this, newClip);
            }
        }
    }

    /// <summary>
    /// Any tombstone with this id blocks a watcher import, whatever its type.
    /// </summary>
    private bool HasTombstone(string id)
    {
        // The list file is read afresh on each call, and an unreadable file counts as having no
        // tombstones.
        var syncRoot = GetSyncRootPath();
        return !string.IsNullOrEmpty(syncRoot) && LoadTombstones(syncRoot).Any(t => t.Id == id);
    }

    /// <summary>
    /// One-file snippet import. A newer remote copy replaces title, content and enabled state and
    /// raises SnippetImported even when nothing differs; unlike SyncSnippetItems, use count and hot
    /// key are not taken over here. A new snippet needs its folder to exist locally.
    /// </summary>
    private void ImportSingleSnippet(string json, string machineId)
    {
        var syncItem = JsonSerializer.Deserialize<SyncSnippetItem>(json, _jsonOptions);
        if (syncItem == null) return;
        if (syncItem.MachineId == machineId) return;
        if ((SnippetType)syncItem.SnippetType is SnippetType.File or SnippetType.Folder) return;
        if (TryParseObjectId(syncItem.Id) == null) return;
        if (HasTombstone(syncItem.Id)) return;

        var local = _dataService.GetSnippet(syncItem.Id);
        if (local != null)
        {
            if (syncItem.UpdatedAt > local.UpdatedAt)
            {
                local.Title = syncItem.Title;
                local.Content = syncItem.Content;
                local.IsEnabled = syncItem.IsEnabled;
                local.UpdatedAt = syncItem.UpdatedAt;
                _dataService.UpdateSnippet(local);

                SnippetImported?.Invoke(this, new SnippetSyncEventArgs { ItemsChanged = true });
            }
        }
        else
        {
            var folderId = TryParseObjectId(syncItem.FolderId);
            if (folderId == null) return;
            var folder = _dataService.GetFolders().FirstOrDefault(f => f.Id == folderId);
            if (folder == null) return;

            var syncRoot = GetSyncRootPath();
            var newSnippet = SyncToSnippetItem(syncItem, syncRoot);
            if (newSnippet != null)
            {
                PrepareSnippetImage(syncItem, newSnippet);
                _dataService.CreateSnippet(newSnippet);
                SnippetImported?.Invoke(this, new SnippetSyncEventArgs { ItemsChanged = true });
            }
        }
    }

    /// <summary>
    /// One-file folder import. A newer remote title and enabled state replace the local ones, and
    /// an unknown id creates the folder with that id. Either way SnippetImported reports
    /// FoldersChanged.
    /// </summary>
    private void ImportSingleFolder(string json, string machineId)
    {
        var syncFolder = JsonSerializer.Deserialize<SyncSnippetFolder>(json, _jsonOptions);
        if (syncFolder == null) return;
        if (syncFolder.MachineId == machineId) return;

        var folderId = TryParseObjectId(syncFolder.Id);
        if (folderId == null) return;
        if (HasTombstone(syncFolder.Id)) return;

        var local = _dataService.GetFolders().FirstOrDefault(f => f.Id == folderId);
        if (local != null)
        {
            if (syncFolder.UpdatedAt > local.UpdatedAt)
            {
                local.Title = syncFolder.Title;
                local.IsEnabled = syncFolder.IsEnabled;
                local.UpdatedAt = syncFolder.UpdatedAt;
                _dataService.UpdateFolder(local);

                SnippetImported?.Invoke(this, new SnippetSyncEventArgs { FoldersChanged = true });
            }
        }
        else
        {
            var newFolder = SyncToSnippetFolder(syncFolder);
            if (newFolder != null)
            {
                _dataService.CreateFolder(newFolder);
                SnippetImported?.Invoke(this, new SnippetSyncEventArgs { FoldersChanged = true });
            }
        }
    }

    #endregion

    /// <summary>
    /// Setting _isDisposed first makes a second call return at once. It also makes a watcher import
    /// still in flight stop at its first check.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        // Stop also resets the images directory.
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Lets other code raise SnippetImported with its own flags.
    /// </summary>
    public void RaiseSnippetImported(SnippetSyncEventArgs args)
    {
        SnippetImported?.Invoke(this, args);
    }
}
