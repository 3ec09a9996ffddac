/*
 * Stores clipboard history, clip folders and snippets in one LiteDB file under a data directory,
 * and keeps image and thumbnail files beside it on disk. Clip and snippet records hold full file
 * paths to those images, so every delete path reads the record's paths first, removes the files,
 * then removes the record. Clip folders do not own clips by reference when read: a folder shows a
 * window of the global recency order, chosen by its Index, while deletion still goes by each
 * clip's FolderId. The constructor must run first because it creates the directories, opens the
 * database and builds the indexes, and Dispose closes the database for all members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using Copyra.Models;

namespace Copyra.Services
{
    /// <summary>
    /// Holds one open LiteDatabase plus four collection handles for the object's lifetime, and a
    /// mutable images directory that only affects where new images are written.
    /// </summary>
    public class DataService : IDataService, IDisposable
    {
        private const string DatabaseFileName = "copyra.db";
        private const string ClipsCollection = "clips";
        private const string ClipFoldersCollection = "clipfolders";
        private const string FoldersCollection = "folders";
        private const string SnippetsCollection = "snippets";
        private const string ImagesFolder = "images";
        private const string ThumbnailsFolder = "thumbnails";

        private readonly LiteDatabase _database;
        private readonly ILiteCollection<ClipItem> _clips;
        private readonly ILiteCollection<ClipFolder> _clipFolders;
        private readonly ILiteCollection<SnippetFolder> _folders;
        private readonly ILiteCollection<SnippetItem> _snippets;
        private readonly string _dataDirectory;
        private readonly string _defaultImagesDirectory;
        private readonly string _thumbnailsDirectory;
        private string _imagesDirectory;
        private bool _isDisposed;

        /// <summary>
        /// Creates the data, default images and thumbnails directories before opening the database,
        /// so later file writes and the database file itself have an existing parent folder.
        /// </summary>
        public DataService(string dataDirectory)
        {
            _dataDirectory = dataDirectory;
            _defaultImagesDirectory = Path.Combine(_dataDirectory, ImagesFolder);
            _imagesDirectory = _defaultImagesDirectory;
            _thumbnailsDirectory = Path.Combine(_dataDirectory, ThumbnailsFolder);

            // 确保目录存在
            Directory.CreateDirectory(_dataDirectory);
            Directory.CreateDirectory(_imagesDirectory);
            Directory.CreateDirectory(_thumbnailsDirectory);

            // 初始化数据库
            var dbPath = Path.Combine(_dataDirectory, DatabaseFileName);
            // Shared connection mode lets LiteDB open and release the file per operation, so more
            // than one process can use it; TrimWhitespace=false keeps leading and trailing
            // whitespace in mapped strings, which matters for copied text.
            _database = new LiteDatabase($"Filename={dbPath};Connection=shared", new BsonMapper { TrimWhitespace = false });
            
            // 初始化集合
            _clips = _database.GetCollection<ClipItem>(ClipsCollection);
            _clipFolders = _database.GetCollection<ClipFolder>(ClipFoldersCollection);
            _folders = _database.GetCollection<SnippetFolder>(FoldersCollection);
            _snippets = _database.GetCollection<SnippetItem>(SnippetsCollection);

            // 创建索引
            EnsureIndexes();
        }

        /// <summary>
        /// 数据目录路径
        /// </summary>
        public string DataDirectory => _dataDirectory;

        /// <summary>
        /// EnsureIndex only creates an index when it is missing, so calling this on every start is
        /// cheap; the indexed fields are the ones the queries below filter or sort on.
        /// </summary>
        private void EnsureIndexes()
        {
            _clips.EnsureIndex(x => x.DataHash);
            _clips.EnsureIndex(x => x.UpdatedAt);
            _clips.EnsureIndex(x => x.CreatedAt);
            _clips.EnsureIndex(x => x.FolderId);
            _clipFolders.EnsureIndex(x => x.Index);
            _clipFolders.EnsureIndex(x => x.IsActive);
            _folders.EnsureIndex(x => x.Index);
            _snippets.EnsureIndex(x => x.FolderId);
            _snippets.EnsureIndex(x => x.Index);
        }

        #region Clip Items

        /// <summary>
        /// Any insert failure is swallowed, so a caller cannot tell whether the clip was stored.
        /// </summary>
        public void SaveClip(ClipItem item)
        {
            try
            {
                _clips.Insert(item);
            }
            catch (Exception)
            {
                // 忽略保存错误
            }
        }

        /// <summary>
        /// 插入或更新剪贴板项（用于重复检测后的更新）
        /// </summary>
        public void UpsertClip(ClipItem item)
        {
            // Upsert replaces the record with the same Id when it exists and inserts it otherwise;
            // failures are swallowed as in SaveClip.
            try
            {
                _clips.Upsert(item);
            }
            catch (Exception)
            {
                // 忽略保存错误
            }
        }

        /// <summary>
        /// Results are newest first by UpdatedAt; a limit of zero or less returns every clip, for
        /// example GetClips() or GetClips(-1) both return the whole collection.
        /// </summary>
        public IEnumerable<ClipItem> GetClips(int limit = 0)
        {
            var query = _clips.Query().OrderByDescending(x => x.UpdatedAt);

            if (limit <= 0)
            {
                return query.ToList();
            }

            return query.Limit(limit).ToList();
        }

        /// <summary>
        /// Ids that are not valid ObjectId strings give null instead of an exception, the same as
        /// an Id with no record.
        /// </summary>
        public ClipItem? GetClipById(string id)
        {
            // 尝试解析为 ObjectId
            var objectId = TryParseObjectId(id);
            if (objectId == null)
                return null;
            return _clips.FindById(objectId);
        }

        /// <summary>
        /// The ObjectId constructor throws on text that is not a 24-character hex id; every failure
        /// is turned into null so callers can just test for null.
        /// </summary>
        private static ObjectId? TryParseObjectId(string id)
        {
            try
            {
                return new ObjectId(id);
            }
            catch
            {
                return null;
            }
        }

        public ClipItem? GetClipByHash(string hash)
        {
            return _clips.FindOne(x => x.DataHash == hash);
        }

        /// <summary>
        /// Matches by substring of the stored full path, so any clip whose path contains the given
        /// name counts and only the first match is returned.
        /// </summary>
        public ClipItem? GetClipByImageFileName(string fileName)
        {
            return _clips.FindOne(x => x.ImagePath != null && x.ImagePath.Contains(fileName));
        }

        /// <summary>
        /// LiteDB Update reports a missing Id through its return value, which is discarded here, so
        /// updating an unknown clip does nothing.
        /// </summary>
        public void UpdateClip(ClipItem item)
        {
            _clips.Update(item);
        }

        public void DeleteClip(string id)
        {
            var objectId = TryParseObjectId(id);
            if (objectId != null)
            {
                _clips.Delete(objectId);
            }
        }

        /// <summary>
        /// Removes the records only; image and thumbnail files stay on disk until
        /// CleanupOrphanedImages finds them.
        /// </summary>
        public void ClearClips()
        {
            _clips.DeleteAll();
        }

        /// <summary>
        /// A blank or null keyword falls back to the full list, so an empty search box shows all
        /// clips rather than none.
        /// </summary>
        public IEnumerable<ClipItem> SearchClips(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
                return GetClips();

            // 使用小写的关键词进行不区分大小写的搜索，保持原始文本不变
            var lowerKeyword = keyword.ToLowerInvariant();
            // The title is searched only when a clip has no text content; the keyword is
            // lowercased once and each field is lowercased for the comparison, so "Foo" finds
            // "fOO".
            return _clips.Find(x => 
                (x.TextContent != null && x.TextContent.ToLower().Contains(lowerKeyword)) ||
                (x.TextContent == null && x.Title != null && x.Title.ToLower().Contains(lowerKeyword)))
                .OrderByDescending(x => x.UpdatedAt);
        }

        /// <summary>
        /// 获取剪贴板记录总数
        /// </summary>
        public int GetClipCount()
        {
            return _clips.Count();
        }

        /// <summary>
        /// Keeps the newest maxCount clips by UpdatedAt; for 120 clips and maxCount 100, the 20
        /// with the smallest UpdatedAt are deleted together with their image and thumbnail files.
        /// </summary>
        public void CleanupOldClips(int maxCount)
        {
            var count = _clips.Count();
            if (count <= maxCount)
                return;

            // The list is materialized before the loop so deleting records does not disturb the
            // query being read.
            var toDelete = _clips.Query()
                .OrderBy(x => x.UpdatedAt)
                .Limit(count - maxCount)
                .ToList();

            foreach (var item in toDelete)
            {
                // 删除关联的图片文件
                if (!string.IsNullOrEmpty(item.ImagePath))
                {
                    DeleteImage(item.ImagePath);
                }
                if (!string.IsNullOrEmpty(item.ThumbnailPath))
                {
                    DeleteImage(item.ThumbnailPath);
                }

                _clips.Delete(item.Id);
            }
        }

        /// <summary>
        /// CreatedAt is compared in Unix seconds; with days = 30 the cutoff is now minus 2,592,000
        /// seconds, and every clip created earlier loses its files and record.
        /// </summary>
        public void CleanupClipsOlderThan(int days)
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeSeconds();
            var toDelete = _clips.Find(x => x.CreatedAt < cutoff).ToList();

            foreach (var item in toDelete)
            {
                // 删除关联的图片文件
                if (!string.IsNullOrEmpty(item.ImagePath))
                {
                    DeleteImage(item.ImagePath);
                }
                if (!string.IsNullOrEmpty(item.ThumbnailPath))
                {
                    DeleteImage(item.ThumbnailPath);
                }

                _clips.Delete(item.Id);
            }
        }

        /// <summary>
        /// Bumping UpdatedAt puts the clip first in the recency order, which is also what places it
        /// in the window of folder Index 0 read by GetClipFolderWithItems.
        /// </summary>
        public void MoveClipToActiveFolder(string clipId)
        {
            var objectId = TryParseObjectId(clipId);
            if (objectId == null)
                return;

            var item = _clips.FindById(objectId);
            if (item == null)
                return;

            // 更新时间戳，移到最前面
            item.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // UseCount is raised on each call, so it counts reuses rather than copies.
            item.UseCount++;
            _clips.Update(item);
        }

        #endregion

        #region Clip Folders

        public IEnumerable<ClipFolder> GetClipFolders()
        {
            return _clipFolders.Query()
                .OrderBy(x => x.Index)
                .ToList();
        }

        /// <summary>
        /// The folder's items are taken from the global recency order, not from clips whose
        /// FolderId matches it; with Index 2 and maxItems 10 the query skips 20 clips and takes the
        /// next 10.
        /// </summary>
        public ClipFolder? GetClipFolderWithItems(string folderId, int maxItems = 10)
        {
            var objectId = TryParseObjectId(folderId);
            if (objectId == null)
                return null;

            var folder = _clipFolders.FindById(objectId);
            if (folder == null)
                return null;

            // 计算剪贴板记录的索引范围
            // 剪贴板文件夹 0: 索引 0-9 (最新的10条)
            // 剪贴板文件夹 1: 索引 10-19
            // 剪贴板文件夹 2: 索引 20-29
            var startIndex = folder.Index * maxItems;
            var items = _clips.Query()
                .OrderByDescending(x => x.UpdatedAt)
                .Skip(startIndex)
                .Limit(maxItems)
                .ToList();

            // Items are attached to the returned object only and are not written back to the
            // folder record.
            folder.Items = items;
            return folder;
        }

        public ClipFolder? GetActiveClipFolder()
        {
            return _clipFolders.FindOne(x => x.IsActive);
        }

        public void CreateClipFolder(ClipFolder folder)
        {
            _clipFolders.Insert(folder);
        }

        public void UpdateClipFolder(ClipFolder folder)
        {
            _clipFolders.Update(folder);
        }

        /// <summary>
        /// Image and thumbnail files of every clip with this FolderId are removed first, because
        /// their paths are only readable while the records still exist.
        /// </summary>
        public void DeleteClipFolder(string folderId)
        {
            var objectId = TryParseObjectId(folderId);
            if (objectId == null)
                return;

            // 获取该文件夹下的所有剪贴板记录
            var items = _clips.Find(x => x.FolderId == objectId).ToList();
            
            // 删除关联的图片文件
            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item.ImagePath))
                {
                    DeleteImage(item.ImagePath);
                }
                if (!string.IsNullOrEmpty(item.ThumbnailPath))
                {
                    DeleteImage(item.ThumbnailPath);
                }
            }

            // 删除剪贴板记录
            _clips.DeleteMany(x => x.FolderId == objectId);

            // 删除文件夹
            _clipFolders.Delete(objectId);
        }

        /// <summary>
        /// Clears every active flag before setting the new one so at most one folder stays active;
        /// if the id is valid but no folder has it, no folder is left active.
        /// </summary>
        public void SetActiveClipFolder(string folderId)
        {
            var objectId = TryParseObjectId(folderId);
            if (objectId == null)
                return;

            // 先取消所有活动状态
            var allFolders = _clipFolders.FindAll().ToList();
            foreach (var folder in allFolders)
            {
                if (folder.IsActive)
                {
                    folder.IsActive = false;
                    _clipFolders.Update(folder);
                }
            }

            // 设置新的活动文件夹
            var targetFolder = _clipFolders.FindById(objectId);
            if (targetFolder != null)
            {
                targetFolder.IsActive = true;
                _clipFolders.Update(targetFolder);
            }
        }

        /// <summary>
        /// Reconciles the stored clip folders with a wanted count clamped to 3 to 6, renames each
        /// to its range, adds or removes folders at the high end, and makes sure one is active; a
        /// count of 8 becomes 6.
        /// </summary>
        public void EnsureClipFoldersExist(int count, int maxItemsPerFolder = 10)
        {
            // 限制文件夹数量在 3-6 之间
            count = Math.Clamp(count, 3, 6);

            var existingFolders = _clipFolders.FindAll().OrderBy(f => f.Index).ToList();
            var existingCount = existingFolders.Count;

            // 更新现有文件夹名称以反映正确的范围
            foreach (var folder in existingFolders)
            {
                // Names are 1-based ranges from Index; with Index 1 and 10 items per folder the
                // name is "11 - 20".
                var start = folder.Index * maxItemsPerFolder + 1;
                var end = (folder.Index + 1) * maxItemsPerFolder;
                var expectedName = $"{start} - {end}";
                
                if (folder.Name != expectedName)
                {
                    folder.Name = expectedName;
                    _clipFolders.Update(folder);
                }
            }

            // 如果需要更多文件夹，则创建
            for (var i = existingCount; i < count; i++)
            {
                var start = i * maxItemsPerFolder + 1;
                var end = (i + 1) * maxItemsPerFolder;
                
                // New folders take indexes from the existing count upward, which assumes the
                // existing ones already use 0 to existingCount - 1; only the first folder of an
                // empty store starts active.
                var newFolder = new ClipFolder
                {
                    Name = $"{start} - {end}",
                    Index = i,
                    Icon = GetDefaultFolderIcon(i),
                    IsActive = (i == 0 && existingCount == 0) // 如果没有文件夹则将第一个设为活动
                };
                _clipFolders.Insert(newFolder);
            }

            // 如果有过多文件夹，则删除额外的文件夹
            if (existingCount > count)
            {
                // The folders with the highest Index are removed first; going from 6 to 3 deletes
                // Index 5, 4 and 3, each through DeleteClipFolder so their clips and image files
                // go too.
                var foldersToDelete = existingFolders
                    .OrderByDescending(x => x.Index)
                    .Take(existingCount - count)
                    .ToList();

                foreach (var folder in foldersToDelete)
                {
                    DeleteClipFolder(folder.Id.ToString());
                }
            }

            // 确保至少有一个活动文件夹
            var activeFolder = _clipFolders.FindOne(x => x.IsActive);
            // Deleting the active folder above, or a set that never had one, leaves no active
            // folder, so the lowest-Index folder is made active.
            if (activeFolder == null)
            {
                var firstFolder = _clipFolders.Query().OrderBy(x => x.Index).FirstOrDefault();
                if (firstFolder != null)
                {
                    firstFolder.IsActive = true;
                    _clipFolders.Update(firstFolder);
                }
            }
        }

        /// <summary>
        /// Each folder index 0 to 5 has its own icon string; any other index reuses the icon of
        /// index 0.
        /// </summary>
        private static string GetDefaultFolderIcon(int index)
        {
            return index switch
            {
                0 => "\uE8B7",
                1 => "\uE8D4",
                2 => "\uE74C",
                3 => "\uE8F1",
                4 => "\uE8B9",
                5 => "\uE8A5",
                _ => "\uE8B7"
            };
        }

        /// <summary>
        /// Unlike GetClipFolderWithItems this filters on the clip's FolderId; an invalid folder id
        /// gives an empty array.
        /// </summary>
        public IEnumerable<ClipItem> GetClipsByFolder(string folderId, int limit = 10)
        {
            var objectId = TryParseObjectId(folderId);
            if (objectId == null)
                return Array.Empty<ClipItem>();

            return _clips.Query()
                .Where(x => x.FolderId == objectId)
                .OrderByDescending(x => x.UpdatedAt)
                .Limit(limit)
                .ToList();
        }

        /// <summary>
        /// Same oldest-first trimming as CleanupOldClips, limited to clips with this FolderId; for
        /// 15 clips and maxCount 10 the 5 least recently updated are removed with their files.
        /// </summary>
        public void CleanupOldClipsInFolder(string folderId, int maxCount)
        {
            var objectId = TryParseObjectId(folderId);
            if (objectId == null)
                return;

            var count = _clips.Count(x => x.FolderId == objectId);
            if (count <= maxCount)
                return;

            var toDelete = _clips.Query()
                .Where(x => x.FolderId == objectId)
                .OrderBy(x => x.UpdatedAt)
                .Limit(count - maxCount)
                .ToList();

            foreach (var item in toDelete)
            {
                if (!string.IsNullOrEmpty(item.ImagePath))
                {
                    DeleteImage(item.ImagePath);
                }
                if (!string.IsNullOrEmpty(item.ThumbnailPath))
                {
                    DeleteImage(item.ThumbnailPath);
                }

                _clips.Delete(item.Id);
            }
        }

        #endregion

        #region Snippet Folders

        public IEnumerable<SnippetFolder> GetFolders()
        {
            try
            {
                return _folders.Query()
                    .OrderBy(x => x.Index)
                    .ToList();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Snippets are attached to the returned folder object in Index order and are not saved
        /// with it.
        /// </summary>
        public SnippetFolder? GetFolderWithSnippets(string folderId)
        {
            var objectId = TryParseObjectId(folderId);
            if (objectId == null)
                return null;
            var folder = _folders.FindById(objectId);
            if (folder == null)
                return null;

            folder.Snippets = _snippets.Query()
                .Where(x => x.FolderId == objectId)
                .OrderBy(x => x.Index)
                .ToList();

            return folder;
        }

        /// <summary>
        /// The new folder goes after all others: with existing indexes 0 and 3 it gets 4, and the
        /// first folder of an empty collection gets 1 because the start value is 0.
        /// </summary>
        public void CreateFolder(SnippetFolder folder)
        {
            // Get the max index and set new folder to max + 1 (so it appears last)
            var allFolders = _folders.FindAll();
            var maxIndex = allFolders.Any() ? allFolders.Max(x => x.Index) : 0;
            folder.Index = maxIndex + 1;
            _folders.Insert(folder);
        }

        public void UpdateFolder(SnippetFolder folder)
        {
            _folders.Update(folder);
        }

        /// <summary>
        /// Snippet records of the folder are removed before the folder; their image files are not
        /// deleted here.
        /// </summary>
        public void DeleteFolder(string folderId)
        {
            var objectId = TryParseObjectId(folderId);
            if (objectId == null)
                return;
            // 先删除该文件夹下的所有代码片段
            _snippets.DeleteMany(x => x.FolderId == objectId);
            // 再删除文件夹
            _folders.Delete(objectId);
        }

        #endregion

        #region Snippet Items

        /// <summary>
        /// An invalid folder id returns an empty array rather than throwing; other query errors are
        /// rethrown.
        /// </summary>
        public IEnumerable<SnippetItem> GetSnippets(string folderId)
        {
            try
            {
                var objectId = TryParseObjectId(folderId);
                if (objectId == null)
                    return Array.Empty<SnippetItem>();
                return _snippets.Query()
                    .Where(x => x.FolderId == objectId)
                    .OrderBy(x => x.Index)
                    .ToList();
            }
            catch (Exception)
            {
                // 尝试检查集合是否存在
                try
                {
                    // The result of this probe and any error from it are discarded, and the
                    // original exception is rethrown unchanged.
                    _database?.CollectionExists(SnippetsCollection);
                }
                catch (Exception)
                {
                }
                throw;
            }
        }

        public SnippetItem? GetSnippet(string snippetId)
        {
            var objectId = TryParseObjectId(snippetId);
            if (objectId == null)
                return null;
            return _snippets.FindById(objectId);
        }

        /// <summary>
        /// 根据图片文件名查找代码片段（用于清理孤立图片）
        /// </summary>
        public SnippetItem? GetSnippetByImageFileName(string fileName)
        {
            return _snippets.FindOne(x => x.ImagePath != null && x.ImagePath.Contains(fileName));
        }

        /// <summary>
        /// A blank keyword gives no results, unlike SearchClips; only enabled snippets whose title
        /// or content contain the keyword match.
        /// </summary>
        public IEnumerable<SnippetItem> SearchSnippets(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
                return Enumerable.Empty<SnippetItem>();

            var lowerKeyword = keyword.ToLowerInvariant();
            // Most used snippets come first, and ties go to the most recently updated.
            return _snippets.Find(x => 
                x.IsEnabled && 
                ((x.Title != null && x.Title.ToLower().Contains(lowerKeyword)) ||
                (x.Content != null && x.Content.ToLower().Contains(lowerKeyword))))
                .OrderByDescending(x => x.UseCount)
                .ThenByDescending(x => x.UpdatedAt);
        }

        public void CreateSnippet(SnippetItem snippet)
        {
            // Set new snippet index to max index in folder + 1 (so it appears last)
            var allSnippetsInFolder = _snippets.Find(x => x.FolderId == snippet.FolderId);
            // The index is one past the highest in the same folder only, so a snippet in an empty
            // folder gets 1 and snippets in other folders do not affect it.
            var maxIndex = allSnippetsInFolder.Any() ? allSnippetsInFolder.Max(x => x.Index) : 0;
            snippet.Index = maxIndex + 1;
            _snippets.Insert(snippet);
        }

        public void UpdateSnippet(SnippetItem snippet)
        {
            _snippets.Update(snippet);
        }

        public void DeleteSnippet(string snippetId)
        {
            var objectId = TryParseObjectId(snippetId);
            if (objectId != null)
            {
                _snippets.Delete(objectId);
            }
        }

        /// <summary>
        /// Gives folders consecutive indexes from 0 in the order given; invalid or unknown ids are
        /// skipped without using up an index, so ["a", "bad", "b"] yields a = 0 and b = 1.
        /// </summary>
        public void ReorderFolders(IEnumerable<string> folderIds)
        {
            var index = 0;
            foreach (var folderId in folderIds)
            {
                var objectId = TryParseObjectId(folderId);
                if (objectId == null)
                    continue;
                var folder = _folders.FindById(objectId);
                if (folder != null)
                {
                    folder.Index = index++;
                    _folders.Update(folder);
                }
            }
        }

        /// <summary>
        /// Numbers the listed snippets 0, 1, 2 in the given order by their own ids; skipped ids do
        /// not use up an index.
        /// </summary>
        public void ReorderSnippets(string folderId, IEnumerable<string> snippetIds)
        {
            var index = 0;
            foreach (var snippetId in snippetIds)
            {
                var objectId = TryParseObjectId(snippetId);
                if (objectId == null)
                    continue;
                var snippet = _snippets.FindById(objectId);
                if (snippet != null)
                {
                    snippet.Index = index++;
                    _snippets.Update(snippet);
                }
            }
        }

        #endregion

        #region Image Management

        /// <summary>
        /// 保存图片并返回文件路径
        /// </summary>
        public string SaveImage(byte[] imageData, string format = "png")
        {
            // A new GUID name avoids clashes, and the format string becomes the file extension;
            // the file goes to the current images directory, which may be a custom one.
            var fileName = $"{Guid.NewGuid()}.{format}";
            var filePath = Path.Combine(_imagesDirectory, fileName);
            try
            {
                File.WriteAllBytes(filePath, imageData);
                return filePath;
            }
            catch (Exception)
            {
                // Callers get an empty string on failure, so a returned path must be checked
                // before it is stored.
                return string.Empty;
            }
        }

        /// <summary>
        /// 保存缩略图并返回文件路径
        /// </summary>
        public string SaveThumbnail(byte[] imageData, int width, int height)
        {
            // Thumbnails are always written as PNG in the thumbnails directory, whatever the
            // source format.
            var fileName = $"{Guid.NewGuid()}_thumb.png";
            var filePath = Path.Combine(_thumbnailsDirectory, fileName);

            try
            {
                // 加载并调整图片大小
                using var image = SixLabors.ImageSharp.Image.Load(imageData);
                // ResizeMode.Max keeps the aspect ratio inside the given box; a 1000x500 image
                // with 200x200 becomes 200x100.
                image.Mutate(x => x.Resize(new SixLabors.ImageSharp.Processing.ResizeOptions
                {
                    Size = new SixLabors.ImageSharp.Size(width, height),
                    Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max
                }));
                
                // 保存缩略图
                image.SaveAsPng(filePath);

                // If loading, resizing or saving fails, the original bytes are saved through
                // SaveImage instead, so the returned path may point into the images directory or
                // be empty.
                return filePath;
            }
            catch (Exception)
            {
                // 如果缩略图生成失败，保存原始图片
                return SaveImage(imageData);
            }
        }
        #endregion

        /// <summary>
        /// 设置自定义图片目录
        /// </summary>
        public void SetImagesDirectory(string path)
        {
            // The folder is created at once so the next SaveImage can write into it; paths already
            // stored in records stay as they were.
            _imagesDirectory = path;
            Directory.CreateDirectory(_imagesDirectory);
        }

        /// <summary>
        /// 重置图片目录为默认
        /// </summary>
        public void ResetImagesDirectory()
        {
            // No directory is created here because the constructor already created the default
            // one.
            _imagesDirectory = _defaultImagesDirectory;
        }

        /// <summary>
        /// 加载图片
        /// </summary>
        public byte[]? LoadImage(string path)
        {
            // Returns null both for a missing file and for a read error, so callers cannot tell
            // the two apart.
            try
            {
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
            catch (Exception)
            {
                // 忽略加载错误
            }
            return null;
        }

        /// <summary>
        /// 删除图片文件
        /// </summary>
        public void DeleteImage(string path)
        {
            // A missing file or a failed delete is silently ignored, which lets cleanup loops
            // continue past bad paths.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // 忽略删除错误
            }
        }

        /// <summary>
        /// 清理无用的图片文件
        /// </summary>
        public void CleanupOrphanedImages()
        {
            // Collects every image and thumbnail path referenced by any clip or snippet, then
            // deletes files in the default images directory and the thumbnails directory that are
            // not in that set.
            try
            {
                // 收集所有正在使用的图片路径（使用完整路径集合）
                var usedImagePaths = new HashSet<string>();
                
                // 从剪贴板获取正在使用的图片
                var clips = _clips.FindAll();
                foreach (var clip in clips)
                {
                    if (!string.IsNullOrEmpty(clip.ImagePath))
                    {
                        usedImagePaths.Add(clip.ImagePath);
                    }
                    if (!string.IsNullOrEmpty(clip.ThumbnailPath))
                    {
                        usedImagePaths.Add(clip.ThumbnailPath);
                    }
                }

                // 代码片段图片
                var snippets = _snippets.FindAll();
                foreach (var snippet in snippets)
                {
                    if (!string.IsNullOrEmpty(snippet.ImagePath))
                    {
                        usedImagePaths.Add(snippet.ImagePath);
                    }
                    if (!string.IsNullOrEmpty(snippet.ThumbnailPath))
                    {
                        usedImagePaths.Add(snippet.ThumbnailPath);
                    }
                }

                // 清理图片目录中无用的图片
                var imageFiles = Directory.GetFiles(_defaultImagesDirectory);
                // Matching is an exact, case-sensitive string comparison, so a file counts as used
                // only if its full path is stored in exactly the same form.
                foreach (var file in imageFiles)
                {
                    // 直接检查完整路径是否在使用中
                    if (!usedImagePaths.Contains(file))
                    {
                        DeleteImage(file);
                    }
                }

                // 清理缩略图目录中无用的缩略图
                if (Directory.Exists(_thumbnailsDirectory))
                {
                    var thumbnailFiles = Directory.GetFiles(_thumbnailsDirectory);
                    foreach (var file in thumbnailFiles)
                    {
                        // 直接检查完整路径是否在使用中
                        if (!usedImagePaths.Contains(file))
                        {
                            DeleteImage(file);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 忽略清理错误
            }
        }
        #region Import/Export

        /// <summary>
        /// 导出代码片段到 JSON 文件
        /// </summary>
        public void ExportSnippets(string filePath)
        {
            try
            {
                // Each folder gets its snippets attached before serializing, so the JSON is a list
                // of folders with their snippets nested and indented.
                var folders = GetFolders().ToList();
                foreach (var folder in folders)
                {
                    folder.Snippets = GetSnippets(folder.Id.ToString()).ToList();
                }

                var json = System.Text.Json.JsonSerializer.Serialize(folders, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(filePath, json);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 从 JSON 文件导入代码片段
        /// </summary>
        public void ImportSnippets(string filePath)
        {
            try
            {
                // Imported folders and snippets are added next to existing data with fresh ids,
                // never merged with or replacing it.
                var json = File.ReadAllText(filePath);
                var folders = System.Text.Json.JsonSerializer.Deserialize<List<SnippetFolder>>(json);

                if (folders == null)
                    return;

                foreach (var folder in folders)
                {
                    // 创建新的文件夹（分配新 ID，索引自动分配）
                    var newFolderId = LiteDB.ObjectId.NewObjectId();
                    // The snippet list is copied before the folder's own collection is cleared,
                    // because the copy is what the loop below creates snippets from.
                    var snippets = folder.Snippets.ToList();
                    
                    // 先清空文件夹的 Snippets 以避免重复
                    folder.Snippets.Clear();
                    folder.Id = newFolderId;
                    
                    CreateFolder(folder);

                    // 创建该文件夹下的片段
                    foreach (var snippet in snippets)
                    {
                        // Each snippet gets a new id and is tied to the new folder id;
                        // CreateSnippet then renumbers them 1, 2, 3 in file order.
                        snippet.Id = LiteDB.ObjectId.NewObjectId();
                        snippet.FolderId = newFolderId;
                        CreateSnippet(snippet);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        /// <summary>
        /// The flag makes repeated calls harmless, so the database is disposed only once.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            _database.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
