/*
 * Install writes three context-menu verbs per listed extension into the current user's registry
 * hive. Each verb key holds a menu title and an icon, and its command subkey launches the running
 * executable with the clicked file as %1, either alone or with --extract-here or --mount. Remove
 * deletes the same keys. Both methods end with a shell association-changed notification.
 */
using System.Runtime.InteropServices;
using RendaZo.Localization;
using Microsoft.Win32;

namespace RendaZo.App;

/// <summary>
/// Registers Open / Extract Here / Mount verbs for every disc and archive type
/// RendaZo understands, below per-user SystemFileAssociations.
/// </summary>
internal static class ExplorerIntegration
{
    /// <summary>
    /// Install and Remove both walk this list, so dropping an extension here leaves any verbs
    /// already installed for it behind.
    /// </summary>
    private static readonly string[] Extensions =
        [".iso", ".img", ".bin", ".cue", ".nrg", ".mdf", ".ccd", ".dmg", ".dsim", ".wim", ".esd"];

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    public static void Install()
    {
        // ProcessPath can be null. The path is quoted inside each command so that spaces in it
        // survive.
        var exe = Environment.ProcessPath
                  ?? throw new InvalidOperationException("Could not locate RendaZo.exe.");

        foreach (var ext in Extensions)
        {
            WriteVerb(ext, "RendaZo.Open", L.T("Shell.Open"), $"\"{exe}\" \"%1\"", exe);
            WriteVerb(ext, "RendaZo.Extract", L.T("Shell.ExtractHere"), $"\"{exe}\" --extract-here \"%1\"", exe);
            WriteVerb(ext, "RendaZo.Mount", L.T("Shell.Mount"), $"\"{exe}\" --mount \"%1\"", exe);
        }

        NotifyShell();
    }

    public static void Remove()
    {
        foreach (var ext in Extensions)
        {
            DeleteVerb(ext, "RendaZo.Open");
            DeleteVerb(ext, "RendaZo.Extract");
            DeleteVerb(ext, "RendaZo.Mount");
        }
        NotifyShell();
    }

    private static void WriteVerb(string extension, string name, string title, string command, string icon)
    {
        var path = $@"Software\Classes\SystemFileAssociations\{extension}\shell\{name}";
        using var key = Registry.CurrentUser.CreateSubKey(path)
                        ?? throw new InvalidOperationException("Could not write Explorer verbs.");
        // An empty value name sets the key's default value, which Explorer shows as the menu text.
        key.SetValue("", title);
        key.SetValue("Icon", icon);
        using var cmd = key.CreateSubKey("command")
                        ?? throw new InvalidOperationException("Could not write Explorer command.");
        cmd.SetValue("", command);
    }

    private static void DeleteVerb(string extension, string name)
    {
        // With throwOnMissingSubKey false, Remove succeeds even when the verbs were never
        // installed or were only partly written.
        Registry.CurrentUser.DeleteSubKeyTree(
            $@"Software\Classes\SystemFileAssociations\{extension}\shell\{name}", throwOnMissingSubKey: false);
    }

    private static void NotifyShell()
    {
        SHChangeNotify(0x08000000, 0, 0, 0); // SHCNE_ASSOCCHANGED
    }
}
