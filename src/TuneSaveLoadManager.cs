using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Static save/load manager for tune files.
///
/// Kept separate from TuneManager so it can be called without a running scene.
/// </summary>
public static class TuneSaveLoadManager
{
    private const string FolderName = "Tunes";
    public const string FileExtension = ".tune.json";

    public static string TunesDirectory
    {
        // Under persistentDataPath, so the folder lasts across app updates on every platform Unity
        // supports.
        get { return Path.Combine(Application.persistentDataPath, FolderName); }
    }

    /// <summary>Create the Tunes folder if it is missing.</summary>
    public static void EnsureDirectory()
    {
        try
        {
            if (!Directory.Exists(TunesDirectory))
                Directory.CreateDirectory(TunesDirectory);
        }
        catch (Exception e)
        {
            // Failure is only logged; Save and List go on and hit the same error on their own file
            // calls.
            Debug.LogError($"[TuneSaveLoad] Could not create tunes folder: {e.Message}");
        }
    }

    /// <summary>
    /// Strip characters that are illegal in filenames on Windows/Android/iOS.
    /// The display name is preserved by the caller; this is only the on-disk name.
    /// </summary>
    public static string SanitizeFileName(string displayName)
    {
        // A null or blank name maps to the same file as "Untitled Tune".
        if (string.IsNullOrWhiteSpace(displayName)) displayName = "Untitled Tune";

        StringBuilder sb = new StringBuilder(displayName.Length);
        char[] bad = Path.GetInvalidFileNameChars();
        foreach (char c in displayName.Trim())
        {
            bool illegal = false;
            for (int i = 0; i < bad.Length; i++)
                if (bad[i] == c) { illegal = true; break; }
            sb.Append(illegal ? '_' : c);
        }

        string name = sb.ToString().Trim();
        // Trimming again after replacement catches names that end in spaces.
        if (name.Length == 0) name = "Untitled Tune";
        // Names are cut to 64 characters, so two long names sharing that prefix map to the same
        // file.
        if (name.Length > 64) name = name.Substring(0, 64); // keep the path sane
        return name;
    }

    /// <summary>Full on-disk path for a tune with this display name.</summary>
    public static string PathForName(string displayName)
    {
        return Path.Combine(TunesDirectory, SanitizeFileName(displayName) + FileExtension);
    }

    /// <summary>Does a tune with this name already exist?</summary>
    public static bool NameExists(string displayName)
    {
        return File.Exists(PathForName(displayName));
    }

    /// <summary>
    /// Save a tune file.
    /// Returns the full path written, or null on failure (with `error` populated).
    /// If `overwrite` is false and a file with the same name exists, this fails
    /// instead of clobbering — callers should ask the user first.
    /// </summary>
    public static string Save(TuneFile file, bool overwrite, out string error)
    {
        error = null;
        if (file == null) { error = "Nothing to save."; return null; }

        EnsureDirectory();
        // The path comes from the sanitized display name, so names that differ only in invalid
        // characters overwrite each other when overwrite is true.
        string path = PathForName(file.displayName);

        // This check comes before the temp write, so a refused save leaves no .tmp file behind.
        if (!overwrite && File.Exists(path))
        {
            error = "A tune with that name already exists.";
            return null;
        }

        try
        {
            string json = JsonUtility.ToJson(file, true);

            // Write to a temp file first, then rename, so a crash mid-write can
            // never leave a half-written tune on disk.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // The old file is deleted before the move because File.Move throws when the target
            // exists; a crash between the two steps leaves only the .tmp file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);

            return path;
        }
        catch (Exception e)
        {
            error = e.Message;
            Debug.LogError($"[TuneSaveLoad] Save failed: {e}");
            return null;
        }
    }

    /// <summary>
    /// All saved tunes, newest first. Corrupt files are reported as failed
    /// entries rather than being silently skipped, so the player can see why.
    /// </summary>
    public static List<TuneFileEntry> List()
    {
        List<TuneFileEntry> results = new List<TuneFileEntry>();
        EnsureDirectory();

        string[] files;
        try
        {
            // The "*.tune.json" pattern never matches ".tmp" files, so leftover temp files are not
            // listed.
            files = Directory.GetFiles(TunesDirectory, "*" + FileExtension, SearchOption.TopDirectoryOnly);
        }
        catch (Exception e)
        {
            Debug.LogError($"[TuneSaveLoad] Could not list tunes: {e.Message}");
            return results;
        }

        foreach (string path in files)
        {
            // Replace removes every occurrence of the extension, not only the trailing one.
            TuneFileEntry entry = new TuneFileEntry { filePath = path, fileName = Path.GetFileName(path).Replace(FileExtension, "") };
            try
            {
                string json = File.ReadAllText(path);
                TuneFile parsed = JsonUtility.FromJson<TuneFile>(json);
                // JsonUtility returns null for empty text, so an empty file lands here rather than
                // in the catch.
                if (parsed == null)
                {
                    entry.corrupt = true;
                    entry.error = "Empty or unreadable file.";
                }
                else if (parsed.schemaVersion > TuneFile.CURRENT_SCHEMA_VERSION)
                {
                    // Still listed, but flagged: loading it would silently drop
                    // whatever the newer version added.
                    entry.file = parsed;
                    entry.schemaTooNew = true;
                    entry.error = "Saved with a newer game version.";
                }
                else
                {
                    entry.file = parsed;
                }
            }
            catch (Exception e)
            {
                entry.corrupt = true;
                entry.error = e.Message;
            }
            // Corrupt and too-new entries are still added, so callers must check entry.file for
            // null.
            results.Add(entry);
        }

        // Newest first. Files whose write time cannot be read sort last.
        results.Sort((a, b) =>
        {
            DateTime ta = SafeWriteTime(a.filePath);
            DateTime tb = SafeWriteTime(b.filePath);
            // B is compared to a to get descending order; MinValue from SafeWriteTime puts
            // unreadable files last.
            return tb.CompareTo(ta);
        });

        return results;
    }

    /// <summary>Load a single tune by path. Returns null on failure.</summary>
    public static TuneFile Load(string filePath, out bool schemaTooNew, out string error)
    {
        schemaTooNew = false;
        error = null;

        try
        {
            if (!File.Exists(filePath))
            {
                error = "File not found.";
                return null;
            }

            string json = File.ReadAllText(filePath);
            TuneFile f = JsonUtility.FromJson<TuneFile>(json);
            if (f == null)
            {
                error = "File is empty or unreadable.";
                return null;
            }

            if (f.schemaVersion > TuneFile.CURRENT_SCHEMA_VERSION)
            {
                schemaTooNew = true;
                error = "This tune was saved with a newer version of the game.";
                // Unlike List, Load refuses a too-new file outright and returns no data.
                return null;
            }

            return f;
        }
        catch (Exception e)
        {
            error = e.Message;
            Debug.LogError($"[TuneSaveLoad] Load failed for {filePath}: {e}");
            return null;
        }
    }

    /// <summary>Delete a saved tune. Returns true on success.</summary>
    public static bool Delete(string filePath, out string error)
    {
        error = null;
        try
        {
            // A missing file counts as success, so deleting twice is not an error.
            if (File.Exists(filePath)) File.Delete(filePath);
            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            Debug.LogError($"[TuneSaveLoad] Delete failed: {e}");
            return false;
        }
    }

    private static DateTime SafeWriteTime(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }

    // ===============================================================
    // ENTRY TYPE
    // ===============================================================

    /// <summary>One row in the load list.</summary>
    public class TuneFileEntry
    {
        public string filePath;
        public string fileName;   // filename without extension, for the UI
        public TuneFile file;
        public bool corrupt;
        public bool schemaTooNew;
        public string error;
    }
}
