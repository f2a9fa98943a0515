/*
 * Keeps per-user preferences as a JSON object in settings.json under roaming app data, reached
 * through the static Current instance. Load builds that instance from the file, migrates files
 * from older layouts, and falls back to defaults on any failure. Save serializes every public
 * property back to the same file, indented. Callers change properties on Current and call Save to
 * keep them; Load's migration is the only other place that writes.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RendaZo.App;

/// <summary>Per-user settings, stored in the roaming app data.</summary>
internal sealed class AppSettings
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RendaZo", "settings.json");

    /// <summary>
    /// Only Save uses these options; Load reads with the defaults, and indentation does not affect
    /// parsing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The single process-wide settings instance.</summary>
    public static AppSettings Current { get; } = Load();

    public bool ShowPreviewPane { get; set; }

    // ---- Catalog & burn preferences ----------------------------------------
    public string MediaId { get; set; } = "cd700";
    public string Theme { get; set; } = "silver";
    public bool UseJoliet { get; set; } = true;
    public bool UseIso9660 { get; set; } = true;
    public bool OptimizeLayout { get; set; } = true;
    public bool EjectAfterBurn { get; set; } = true;
    public bool ShowFolderSize { get; set; } = true;
    public int BurnBufferMb { get; set; } = 16;
    public string TempDir { get; set; } = "";
    public string Viewer { get; set; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe");
    public string DefaultDir { get; set; } = "";
    public string AudioFormat { get; set; } = "MP3";
    public string AudioMode { get; set; } = "multiple";
    public bool ShowHostPane { get; set; }
    public bool ShowTrayIcon { get; set; } = true;
    public bool MinimizeToTray { get; set; }
    public string NameFormat { get; set; } = "{n}-{title}";

    // The layout-version gate; bumped whenever defaults change.
    public int LayoutVersion { get; set; }

    // ---- UI preferences -----------------------------------------------------
    public bool RememberUi { get; set; } = true;
    public bool ShowToolbar { get; set; } = true;
    public bool ShowBrowserBar { get; set; } = true;
    public bool ShowStatusBar { get; set; } = true;
    public bool ShowNavPane { get; set; } = true;
    public bool AutoMountJump { get; set; } = true;
    public int VirtualDriveSlots { get; set; } = 4;
    public string PreferredLetter { get; set; } = "";
    public string VolumeText { get; set; } = "";
    public bool UseUdf { get; set; }
    public bool VerifyBurn { get; set; }
    public bool CloseDisc { get; set; }

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrEmpty(dir))
            {
                // The folder may not exist on first run, so it is created before writing.
                Directory.CreateDirectory(dir);
            }

            File.WriteAllText(StorePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception)
        {
            // Non-fatal: the app keeps running with in-memory settings.
        }
    }

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                // A file whose content is the JSON literal null gives null, which is replaced by
                // defaults; properties missing from the file keep the initializer values declared
                // above.
                var current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(StorePath)) ?? new AppSettings();
                // A file from before version 3 has both panes turned off once and is written back
                // as version 3, so the migration does not repeat. For example, a file with
                // LayoutVersion 2 and ShowHostPane true loads with ShowHostPane false and
                // LayoutVersion 3.
                if (current.LayoutVersion < 3)
                {
                    current.ShowHostPane = false;
                    current.ShowPreviewPane = false;
                    current.LayoutVersion = 3;
                    current.Save();
                }

                return current;
            }
        }
        catch (Exception)
        {
            // A corrupt settings file is not worth blocking startup.
        }

        // Reached when there is no file or reading or parsing threw. The fresh instance is stamped
        // as version 3, so after it is saved the next Load does not migrate it and turn the panes
        // off.
        return new AppSettings { LayoutVersion = 3 };
    }
}
