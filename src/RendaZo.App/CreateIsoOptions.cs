namespace RendaZo.App;

/// <summary>
/// Options for creating an ISO image.
/// </summary>
/// <param name="OutputPath">The output file.</param>
/// <param name="VolumeLabel">The volume label.</param>
/// <param name="BootImagePath">The boot image.</param>
/// <param name="UseJoliet">Emit a Joliet name tree.</param>
/// <param name="UseUdf">Emit a UDF tree.</param>
/// <param name="Compress">Compress the image.</param>
/// <param name="Password">The password for the image.</param>
/// <param name="VolumeSize">The volume size.</param>
/// <param name="RawMode12352">Use raw sectors.</param>
public sealed record CreateIsoOptions(string OutputPath, string VolumeLabel, string BootImagePath,
    bool UseJoliet, bool UseUdf, bool Compress, string Password, long VolumeSize, bool RawMode12352);
