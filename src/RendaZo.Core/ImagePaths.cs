/*
 * Keeps paths inside an image in one form: a leading slash, forward slashes and no empty segments.
 * Every helper first normalises its input and then compares or splits plain strings. Comparisons
 * ignore case, and ToDisc turns the form into backslashes for the disc side.
 */
namespace RendaZo.Core;

/// <summary>Slash-normalised paths shared by every image adapter.</summary>
public static class ImagePaths
{
    public static string Normalize(string? path)
    {
        // Null, blank and a lone separator of either kind all mean the root.
        if (string.IsNullOrWhiteSpace(path) || path == "/" || path == "\\")
            return "/";
        // Dropping empty entries collapses doubled and trailing separators, so "\a//b\" becomes
        // "/a/b".
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return "/" + string.Join('/', parts);
    }

    public static string Combine(string parent, string name)
    {
        var normalizedParent = Normalize(parent);
        var trimmed = name.Replace('\\', '/').Trim('/');
        // The root check avoids a double slash: Combine("/", "x") gives "/x", and Combine("a",
        // "\x/") gives "/a/x".
        return normalizedParent == "/" ? "/" + trimmed : normalizedParent + "/" + trimmed;
    }

    public static string GetParent(string path)
    {
        var normalized = Normalize(path);
        if (normalized == "/") return "/";
        var index = normalized.LastIndexOf('/');
        // Index 0 means the only slash is the leading one, as in "/a", whose parent is the root;
        // "/a/b" gives "/a".
        return index > 0 ? normalized[..index] : "/";
    }

    public static string GetName(string path)
    {
        var normalized = Normalize(path);
        if (normalized == "/") return string.Empty;
        return normalized[(normalized.LastIndexOf('/') + 1)..];
    }

    public static bool Equals(string? left, string? right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);

    public static bool IsEqualOrChild(string? path, string? parent)
    {
        var normalizedPath = Normalize(path);
        var normalizedParent = Normalize(parent);
        if (Equals(normalizedPath, normalizedParent)) return true;
        // The slash appended to the parent keeps "/ab" from counting as a child of "/a"; under the
        // root every normalised path qualifies.
        return normalizedParent == "/"
            ? normalizedPath.StartsWith("/", StringComparison.Ordinal)
            : normalizedPath.StartsWith(normalizedParent + "/", StringComparison.OrdinalIgnoreCase);
    }

    public static string ToDisc(string imagePath)
    {
        var normalized = Normalize(imagePath);
        return normalized == "/" ? "\\" : normalized.Replace('/', '\\');
    }

    public static string FromDisc(string discPath) => Normalize(discPath);

    public static bool IsValidFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..") return false;
        // Which characters are invalid comes from the running platform.
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    public static void EnsureFileName(string? name)
    {
        if (!IsValidFileName(name))
            throw new ImageFormatException($"Invalid name '{name}'.");
    }
}
