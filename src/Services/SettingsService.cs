/*
 * Keeps the application's AppSettings in memory and in an indented camelCase settings.json under
 * the local application data folder, which the constructor loads once. Each mutating method
 * changes the in-memory object and then calls Save, which writes the whole file and, when asked,
 * raises SettingsChanged with "all". Launch at startup is mirrored in the current user's Run
 * registry key. The excluded-app list is matched by process name without regard to case.
 * ExportConfig and ImportConfig move the settings, snippet folders and their images through a ZIP
 * archive holding config.json and an images/ folder.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Copyra.Models;
using Microsoft.Win32;

namespace Copyra.Services;

public class SettingsService : ISettingsService
{
    private const string SettingsFileName = "settings.json";
    private const string AppName = "Copyra";
    private const string StartupRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    private readonly string _dataDirectory;
    private readonly string _settingsFilePath;
    /// <summary>
    /// Replaced as a whole by Load, ResetToDefaults and ImportConfig. Settings hands out this same
    /// instance, so a caller that edits it must call Save to persist the change.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Shared by Load and Save, so the file is read with the same camelCase naming it was written
    /// with.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Raised only by Save when notify is true, always with the argument "all", on the thread that
    /// called the mutating method.
    /// </summary>
    public event EventHandler<string>? SettingsChanged;

    public AppSettings Settings => _settings;

    /// <summary>
    /// Static, so it can run before any service exists. It looks for settings.json in the local
    /// application data folder; when that file holds a non-blank string customDataDirectory, it
    /// creates that directory and returns it. Otherwise it creates and returns the default folder.
    /// For example, {"customDataDirectory":"D:\\Clips"} returns D:\Clips.
    /// </summary>
    public static string ResolveDataDirectory()
    {
        string localAppPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppName);

        string bootstrapPath = Path.Combine(localAppPath, SettingsFileName);
        if (File.Exists(bootstrapPath))
        {
            // Any failure here, such as malformed JSON, a non-string value or a directory that
            // cannot be created, falls through to the default folder instead of surfacing.
            try
            {
                JsonNode? root = JsonNode.Parse(File.ReadAllText(bootstrapPath));
                string? customDir = root?["customDataDirectory"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(customDir))
                {
                    Directory.CreateDirectory(customDir);
                    return customDir;
                }
            }
            catch
            {
            }
        }

        Directory.CreateDirectory(localAppPath);
        return localAppPath;
    }

    /// <summary>
    /// Uses the local application data folder directly and creates it before Load, because Load may
    /// write defaults into it at once.
    /// </summary>
    public SettingsService()
    {
        _dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppName);
        _settingsFilePath = Path.Combine(_dataDirectory, SettingsFileName);

        Directory.CreateDirectory(_dataDirectory);
        Load();
    }

    /// <summary>
    /// A missing file, a literal null or any read or parse error leaves the try block and reaches
    /// the fallback below. The fallback replaces the in-memory settings with defaults and writes
    /// them, so an unreadable file is overwritten by defaults at this point.
    /// </summary>
    public void Load()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                string json = File.ReadAllText(_settingsFilePath);
                AppSettings? loaded = JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions);
                if (loaded != null)
                {
                    _settings = loaded;
                    return;
                }
            }
        }
        catch (Exception)
        {
        }

        _settings = new AppSettings();
        Save(notify: true);
    }

    /// <summary>
    /// Serializes the whole settings object each time, so one call also persists any other
    /// in-memory edits made since the last save. Write errors are swallowed, and SettingsChanged is
    /// then not raised. Passing notify false persists fields without telling listeners.
    /// </summary>
    public void Save(bool notify = true)
    {
        try
        {
            string json = JsonSerializer.Serialize(_settings, _jsonOptions);
            File.WriteAllText(_settingsFilePath, json);
            if (notify)
            {
                SettingsChanged?.Invoke(this, "all");
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Keeps only the sync machine id across the reset. The sync service stamps every shared file
    /// with this id and skips files bearing it on import, so a new id would make this machine treat
    /// its own earlier files as another machine's.
    /// </summary>
    public void ResetToDefaults()
    {
        string machineId = _settings.Sync.MachineId;
        _settings = new AppSettings();
        _settings.Sync.MachineId = machineId;
        Save(notify: true);
    }

    /// <summary>
    /// Writes or removes this application's value under the current user's Run key, and stores the
    /// choice after the registry step. If the key cannot be opened or any step throws, the stored
    /// setting is left unchanged.
    /// </summary>
    public void SetLaunchAtStartup(bool enabled)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey, true);
            if (key == null) return;

            if (enabled)
            {
                string? exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    // The path is quoted so a path with spaces stays a single command-line token,
                    // and --startup follows as an argument.
                    key.SetValue(AppName, $"\"{exePath}\" --startup");
                }
            }
            else
            {
                // With throwOnMissingValue false, disabling works even when the value was never
                // written.
                key.DeleteValue(AppName, throwOnMissingValue: false);
            }

            _settings.LaunchAtStartup = enabled;
            Save(notify: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reports the registry state, not the stored setting. Any value under this application's name
    /// counts as enabled; a missing key or any error counts as disabled.
    /// </summary>
    public bool GetLaunchAtStartup()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(StartupRegistryKey);
            if (key == null) return false;
            
            object? value = key.GetValue(AppName);
            return value != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A process name already listed, compared without regard to case, is ignored without saving or
    /// raising SettingsChanged. For example, adding "Notepad" when "notepad" is listed does
    /// nothing.
    /// </summary>
    public void AddExcludedApp(ExcludedApp app)
    {
        if (_settings.ExcludedApps.Any(a => a.ProcessName.Equals(app.ProcessName, StringComparison.OrdinalIgnoreCase)))
            return;
        
        _settings.ExcludedApps.Add(app);
        Save(notify: true);
    }

    /// <summary>
    /// Removes the first case-insensitive match and saves. When nothing matches, nothing is saved.
    /// </summary>
    public void RemoveExcludedApp(string processName)
    {
        ExcludedApp? app = _settings.ExcludedApps
            .FirstOrDefault(a => a.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase));
        if (app != null)
        {
            _settings.ExcludedApps.Remove(app);
            Save(notify: true);
        }
    }

    /// <summary>
    /// Reads the in-memory list on each call, so an added or removed entry takes effect at once.
    /// </summary>
    public bool IsAppExcluded(string processName)
    {
        return _settings.ExcludedApps
            .Any(a => a.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase));
    }

    public string GetDataDirectory() => _dataDirectory;

    /// <summary>
    /// ImportConfig extracts archive images into this folder under the data directory.
    /// </summary>
    public string GetImagesDirectory() => Path.Combine(_dataDirectory, "images");

    public void ExportConfig(string filePath, List<SnippetFolder>? snippetFolders)
    {
        try
        {
            // Maps each existing absolute image or thumbnail path to its file name. TryAdd keeps
            // the first mapping when two snippets share a path, so each file is stored once.
            var imageMappings = new Dictionary<string, string>();
            if (snippetFolders != null)
            {
                foreach (SnippetFolder folder in snippetFolders)
                {
                    foreach (SnippetItem snippet in folder.Snippets)
                    {
                        if (!string.IsNullOrEmpty(snippet.ImagePath) && File.Exists(snippet.ImagePath))
                        {
                            var fileName = Path.GetFileName(snippet.ImagePath);
                            imageMappings.TryAdd(snippet.ImagePath, fileName);
                        }
                        if (!string.IsNullOrEmpty(snippet.ThumbnailPath) && File.Exists(snippet.ThumbnailPath))
                        {
                            var thumbName = Path.GetFileName(snippet.ThumbnailPath);
                            imageMappings.TryAdd(snippet.ThumbnailPath, thumbName);
                        }
                    }
                }
            }

            // Round-trips the folders through JSON to get a separate copy, so the path rewriting
            // below leaves the caller's objects with their absolute paths.
            var safeSnippetFolders = snippetFolders != null
                ? JsonSerializer.Deserialize<List<SnippetFolder>>(JsonSerializer.Serialize(snippetFolders, _jsonOptions), _jsonOptions)
                : null;

            if (safeSnippetFolders != null)
            {
                foreach (SnippetFolder folder in safeSnippetFolders)
                {
                    foreach (SnippetItem snippet in folder.Snippets)
                    {
                        // Only paths whose files were found on disk are rewritten; a path to a
                        // missing file stays absolute in the export. For example, a path ending in
                        // \images\a.png becomes a.png, matching the entry images/a.png.
                        if (!string.IsNullOrEmpty(snippet.ImagePath) && imageMappings.ContainsKey(snippet.ImagePath))
                        {
                            snippet.ImagePath = imageMappings[snippet.ImagePath];
                        }
                        if (!string.IsNullOrEmpty(snippet.ThumbnailPath) && imageMappings.ContainsKey(snippet.ThumbnailPath))
                        {
                            snippet.ThumbnailPath = imageMappings[snippet.ThumbnailPath];
                        }
                    }
                }
            }

            // Settings is the live in-memory object, exported as is, including the sync fields
            // that ImportConfig later keeps from the importing machine.
            var exportConfig = new ExportConfig
            {
                Version = "2.0",
                ExportedAt = DateTime.UtcNow,
                Settings = _settings,
                SnippetFolders = safeSnippetFolders
            };

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using var fileStream = new FileStream(filePath, FileMode.Create);
            using var archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Create);

            var mainJsonEntry = archive.CreateEntry("config.json", System.IO.Compression.CompressionLevel.Optimal);
            using (Stream entryStream = mainJsonEntry.Open())
            {
                JsonSerializer.Serialize(entryStream, exportConfig, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });
            }

            // Entries are named by file name only, matching the rewritten paths in config.json.
            foreach (var mapping in imageMappings)
            {
                var sourcePath = mapping.Key;
                var entryName = mapping.Value;

                var imageEntry = archive.CreateEntry($"images/{entryName}", System.IO.Compression.CompressionLevel.Optimal);
                using (Stream entryStream = imageEntry.Open())
                using (FileStream sourceStream = File.OpenRead(sourcePath))
                {
                    sourceStream.CopyTo(entryStream);
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Reads an archive made by ExportConfig and returns its content. It returns null when the
    /// file, its config.json entry or the parsed object is missing. As side effects, it extracts
    /// images into the images directory and, when the archive carries settings, replaces and saves
    /// the current settings. The snippet folders are only returned, with image paths made absolute,
    /// for the caller to store.
    /// </summary>
    public ExportConfig? ImportConfig(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return null;

            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            using var archive = new System.IO.Compression.ZipArchive(fileStream, System.IO.Compression.ZipArchiveMode.Read);

            var configEntry = archive.GetEntry("config.json");
            if (configEntry == null) return null;

            ExportConfig? loaded;
            using (Stream entryStream = configEntry.Open())
            {
                // Uses the same camelCase naming the export wrote.
                loaded = JsonSerializer.Deserialize<ExportConfig>(entryStream, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });
            }

            if (loaded == null) return null;

            var imagesDir = GetImagesDirectory();
            Directory.CreateDirectory(imagesDir);

            var extractedImagePaths = new Dictionary<string, string>();
            foreach (var entry in archive.Entries)
            {
                // Only entries under images/ are extracted. entry.Name is the last path segment,
                // so directory entries (empty Name) are skipped and any deeper subfolder is
                // flattened.
                if (entry.FullName.StartsWith("images/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(entry.Name))
                {
                    var targetImagePath = Path.Combine(imagesDir, entry.Name);
                    // A name already present is never overwritten. The copy gets an underscore and
                    // a 32-digit hex GUID before its extension, so a.png becomes a_<32 hex
                    // digits>.png, and the map below records the new path.
                    if (File.Exists(targetImagePath))
                    {
                        var ext = Path.GetExtension(entry.Name);
                        var nameWithoutExt = Path.GetFileNameWithoutExtension(entry.Name);
                        targetImagePath = Path.Combine(imagesDir, $"{nameWithoutExt}_{Guid.NewGuid():N}{ext}");
                    }

                    using (Stream entryStream = entry.Open())
                    using (var fileOut = new FileStream(targetImagePath, FileMode.Create))
                    {
                        entryStream.CopyTo(fileOut);
                    }
                    // Keyed by the bare entry name, the same form ExportConfig wrote into
                    // config.json.
                    extractedImagePaths[entry.Name] = targetImagePath;
                }
            }

            if (loaded.SnippetFolders != null)
            {
                foreach (SnippetFolder folder in loaded.SnippetFolders)
                {
                    foreach (SnippetItem snippet in folder.Snippets)
                    {
                        // Paths that match no extracted file are left as they came, bare names
                        // included.
                        if (!string.IsNullOrEmpty(snippet.ImagePath) && extractedImagePaths.TryGetValue(snippet.ImagePath, out string? newImagePath))
                        {
                            snippet.ImagePath = newImagePath;
                        }
                        if (!string.IsNullOrEmpty(snippet.ThumbnailPath) && extractedImagePaths.TryGetValue(snippet.ThumbnailPath, out string? newThumbPath))
                        {
                            snippet.ThumbnailPath = newThumbPath;
                        }
                    }
                }
            }

            // The imported settings replace the current ones with four exceptions, which stay as
            // this machine had them. Launch at startup is read from the registry, and the machine
            // id, the remote-import flag and the update-check data are kept.
            if (loaded.Settings != null)
            {
                bool launchAtStartup = GetLaunchAtStartup();
                string machineId = _settings.Sync.MachineId;
                bool skipRemoteImport = _settings.Sync.SkipRemoteImport;
                var updateCheck = _settings.UpdateCheck;
                _settings = loaded.Settings;
                _settings.LaunchAtStartup = launchAtStartup;
                _settings.Sync.MachineId = machineId;
                _settings.Sync.SkipRemoteImport = skipRemoteImport;
                _settings.UpdateCheck = updateCheck;
                Save(notify: true);
            }

            return loaded;
        }
        catch (Exception)
        {
            throw;
        }
    }
}
