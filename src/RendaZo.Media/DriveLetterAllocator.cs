namespace RendaZo.Media;

/// <summary>
/// Slot limit and drive-letter choice for virtual drives. Letters run D: to Z:, the range the
/// settings window offers; A: to C: stay with floppies and the system drive.
/// </summary>
public static class DriveLetterAllocator
{
    private const string Letters = "DEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>Throws <see cref="VirtualDriveFullException"/> when every allowed slot is taken.</summary>
    public static void EnsureSlot(int maxSlots, int usedCount)
    {
        if (usedCount >= maxSlots) throw new VirtualDriveFullException(maxSlots);
    }

    /// <summary>
    /// The preferred letter when it is free, else the first free letter from D: upward, else null
    /// (the mount then keeps whatever letter the system gives). Occupied letters may be written as
    /// "E", "E:" or "E:\".
    /// </summary>
    public static string? Allocate(string? preferred, IEnumerable<string> occupiedLetters)
    {
        var taken = occupiedLetters.Select(Normalize).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var wanted = Normalize(preferred);
        if (wanted is not null && !taken.Contains(wanted)) return wanted;
        return Letters.Select(letter => letter + ":").FirstOrDefault(letter => !taken.Contains(letter));
    }

    /// <summary>Keeps a slot count within the 1 to 8 drives the settings window offers.</summary>
    public static int ClampSlots(int slots) => Math.Clamp(slots, 1, 8);

    /// <summary>"e", "E:" or "E:\" give "E:"; blank or anything that is not one letter gives null (automatic).</summary>
    public static string? Normalize(string? letter)
    {
        if (string.IsNullOrWhiteSpace(letter)) return null;
        var trimmed = letter.Trim().TrimEnd('\\', ':');
        return trimmed.Length == 1 && char.IsAsciiLetter(trimmed[0]) ? char.ToUpperInvariant(trimmed[0]) + ":" : null;
    }
}
