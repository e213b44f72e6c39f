using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Melraren.Services;

/// <summary>
/// Local labels for the items in a deck's playlist: user captions persisted as
/// `slide_labels.json` in the content folder, keyed by a content fingerprint so renames/reorders
/// keep them attached.
/// </summary>
public sealed class SlideLabelStore
{
    /// <summary>The labels file's name in the content folder; saves go through FileName + ".tmp".</summary>
    public const string FileName = "slide_labels.json";

    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, List<string>> _labels = new();

    public SlideLabelStore(string contentFolder)
    {
        _path = Path.Combine(contentFolder, FileName);
        Load();
    }

    /// <summary>
    /// Stable content identity: sha256 over the file size + its first and last 64 KiB. Survives
    /// renames and content folder moves; identifies identical files independently of their path.
    /// </summary>
    public static string Fingerprint(string filePath)
    {
        // FileShare.ReadWrite lets a file that another process still has open for writing be
        // fingerprinted.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var hasher = SHA256.Create();
        // The length is hashed first, so files sharing their first and last 64 KiB but differing
        // in size still hash apart. Files of the same size that differ only in the middle get the
        // same fingerprint.
        var header = BitConverter.GetBytes(fs.Length);
        hasher.TransformBlock(header, 0, header.Length, null, 0);

        var buf = new byte[64 * 1024];
        var read = fs.Read(buf, 0, buf.Length);
        hasher.TransformBlock(buf, 0, read, null, 0);

        // For a 100 KiB file the hash covers bytes 0-64 KiB, then 36-100 KiB, so the two ranges
        // may overlap. A file of 64 KiB or less contributes only the first read.
        if (fs.Length > buf.Length)
        {
            fs.Seek(-buf.Length, SeekOrigin.End);
            read = fs.Read(buf, 0, buf.Length);
        }
        else
        {
            read = 0;
        }

        hasher.TransformFinalBlock(buf, 0, read);
        // Uppercase hex, 64 characters. Dictionary lookups are ordinal and case-sensitive, so a
        // lowercased fingerprint finds nothing.
        return Convert.ToHexString(hasher.Hash!);
    }

    public IReadOnlyList<string> GetLabels(string fingerprint)
    {
        lock (_gate)
        {
            // A read-only wrapper over the stored list, not a copy.
            return _labels.TryGetValue(fingerprint, out var l) ? l.AsReadOnly() : Array.Empty<string>();
        }
    }

    /// <summary>Deep-copied snapshot of all labels.</summary>
    public Dictionary<string, List<string>> GetAll()
    {
        lock (_gate)
        {
            // Each list is copied so callers can edit the result without touching store state
            // outside the lock.
            return _labels.ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value));
        }
    }

    /// <summary>
    /// Apply a remote snapshot: replace labels for the fingerprints present in the snapshot with
    /// EXACTLY the given (trimmed, non-empty, distinct) list. Fingerprints absent from the snapshot
    /// are left alone.
    /// </summary>
    /// <returns>True when it changed something (so callers refresh UI).</returns>
    public bool ApplyRemote(IEnumerable<KeyValuePair<string, List<string>>> entries)
    {
        var changed = false;
        lock (_gate)
        {
            foreach (var (fingerprint, labels) in entries)
            {
                var set = labels.Select(l => l.Trim())
                                .Where(l => l.Length > 0)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();
                // A fingerprint not yet stored compares as an empty list, so an empty incoming
                // list for it changes nothing and isn't counted.
                var existing = _labels.TryGetValue(fingerprint, out var cur) ? cur : new List<string>();
                // The lists are compared as sets, case-insensitively. Stored ["Intro","End"]
                // against incoming ["end","intro"] counts as identical and keeps the stored casing
                // and order.
                if (existing.Count == set.Count &&
                    !existing.Except(set, StringComparer.OrdinalIgnoreCase).Any())
                {
                    continue;   // identical
                }

                if (set.Count == 0)
                {
                    _labels.Remove(fingerprint);
                }
                else
                {
                    _labels[fingerprint] = set;
                }

                changed = true;
            }

            // One save per snapshot, and none when nothing changed.
            if (changed)
            {
                Save();
            }
        }

        return changed;
    }

    /// <summary>Replaces a media's labels (trimmed, distinct, order kept); empty list removes them.</summary>
    public void SetLabels(string fingerprint, IEnumerable<string> labels)
    {
        var trimmed = labels.Select(l => l.Trim())
                           .Where(l => l.Length > 0)
                           .Distinct(StringComparer.OrdinalIgnoreCase)
                           .ToList();
        // Trimming happens before the lock to keep the locked section short.
        lock (_gate)
        {
            if (trimmed.Count == 0)
            {
                _labels.Remove(fingerprint);
            }
            else
            {
                _labels[fingerprint] = trimmed;
            }

            // Saves even when the labels are unchanged.
            Save();
        }
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A file containing JSON null deserializes to null, hence the fallback.
                _labels = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(_path))
                    ?? new Dictionary<string, List<string>>();
            }
        }
        catch (Exception ex)
        {
            // Labels are advisory - a corrupt file shouldn't block startup, but don't hide it.
            Log.Error("Failed to load slide labels - starting empty", ex);
            _labels = new Dictionary<string, List<string>>();
        }
    }

    /// <summary>
    /// Holding the gate keeps two saves from interleaving on the same .tmp file.
    /// </summary>
    private void Save()   // caller holds _gate
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_labels, new JsonSerializerOptions { WriteIndented = true }));
            // Writing a temp file and moving it over keeps a crash mid-write from leaving a
            // truncated labels file.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            // Only logged. The in-memory labels keep the change, so the file lags behind until a
            // later save succeeds.
            Log.Error("Failed to save slide labels", ex);
        }
    }
}
