// Stand-in for MahApps.Metro.IconPacks (not served here): only the members RendaZo's IconContent
// calls. It draws no glyphs; IconContent still shows its label and image icons.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks;

/// <summary>
/// The Material glyph names. Empty: no XAML or code in the App names a kind yet, so the set holds
/// exactly the ones it uses.
/// </summary>
public enum PackIconMaterialKind
{
}

/// <summary>A control that stands for one Material glyph, chosen by <see cref="Kind"/>.</summary>
public class PackIconMaterial : Control
{
    /// <summary>The glyph shown.</summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconMaterialKind), typeof(PackIconMaterial),
        new PropertyMetadata(default(PackIconMaterialKind)));

    /// <summary>The glyph shown.</summary>
    public PackIconMaterialKind Kind
    {
        get => (PackIconMaterialKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}
