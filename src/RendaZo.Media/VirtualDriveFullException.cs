/*
 * Raised with the exceeded slot limit, which appears in its message and as MaxSlots.
 */
namespace RendaZo.Media;

public sealed class VirtualDriveFullException : Exception
{
    public VirtualDriveFullException(int maxSlots) : base($"All {maxSlots} virtual drive slots are in use. Unmount an image first.")
    {
        MaxSlots = maxSlots;
    }

    public int MaxSlots { get; }
}
