namespace RendaZo.Media;

/// <summary>One optical recorder as IMAPI2 lists it: the recorder id to bind to and a name to show.</summary>
public sealed class OpticalDriveInfo
{
    /// <summary>The recorder id string handed to InitializeDiscRecorder; not a drive letter.</summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
}
