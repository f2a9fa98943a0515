/*
 * Forwards registry creation and conversion, including the raw-sector flag, unchanged to
 * RendaZo.Catalog.DefaultCatalog.
 */
using RendaZo.Core;

namespace RendaZo.App;

/// <summary>Access to the default image format catalog.</summary>
internal static class Catalog
{
    public static ImageFormatRegistry Create()
    {
        return RendaZo.Catalog.DefaultCatalog.Create();
    }

    /// <summary>
    /// Callers that omit rawMode12352 pass false.
    /// </summary>
    public static void Convert(ImageFormatRegistry registry, string input, string output, IJobContext job, bool rawMode12352 = false)
    {
        RendaZo.Catalog.DefaultCatalog.Convert(registry, input, output, job, rawMode12352);
    }
}
