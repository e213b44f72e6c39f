/*
 * Stores the app configuration as indented JSON under the user's local application data folder. On
 * first load, Load writes a default file, and it returns defaults without touching the file when
 * reading or parsing fails.
 */
using System;
using System.IO;
using System.Text.Json;
using Melraren.Models;

namespace Melraren.Services;

public static class AppConfigService
{
    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Melraren", "config.json");

    public static bool Exists => File.Exists(ConfigPath);

    public static AppConfig Load()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                var defaults = new AppConfig();
                Save(defaults);
                return defaults;
            }
            // A file holding the JSON literal null deserializes to null, so defaults are returned
            // but not written back.
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            // A corrupt config must not crash the app at load time - fall back to defaults and
            // log, so the next Save rewrites a clean file.
            Log.Error("config.json is unreadable - falling back to defaults. Fix or delete the file.", ex);
            return new AppConfig();
        }
    }

    public static void Save(AppConfig config)
    {
        var directory = Path.GetDirectoryName(ConfigPath);
        // CreateDirectory does nothing if the folder already exists, so every Save can call it.
        if (directory != null) Directory.CreateDirectory(directory);
        var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json);
    }
}
