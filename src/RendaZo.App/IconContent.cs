/*
 * Shows one icon, either a Material pack glyph or an image, with an optional caption beside or
 * below it. Each dependency property has a change callback that pushes the new value onto the
 * named XAML parts: PackIcon, IconImage, LabelText, IconHost and RootPanel. Kind takes precedence
 * over Icon, and both callbacks end in one visibility check. Callbacks run only on a change, never
 * for a default value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.IconPacks;

namespace RendaZo.App;

public partial class IconContent : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(ImageSource), typeof(IconContent),
        new PropertyMetadata(null, OnIconChanged));

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconMaterialKind?), typeof(IconContent),
        new PropertyMetadata(null, OnKindChanged));

    public static readonly DependencyProperty IconBrushProperty = DependencyProperty.Register(
        nameof(IconBrush), typeof(Brush), typeof(IconContent),
        new PropertyMetadata(new SolidColorBrush(Color.FromRgb(21, 101, 192)), OnIconBrushChanged));

    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(IconContent),
        new PropertyMetadata(string.Empty, OnLabelChanged));

    public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(
        nameof(IconSize), typeof(double), typeof(IconContent),
        new PropertyMetadata(28d, OnIconSizeChanged));

    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation), typeof(System.Windows.Controls.Orientation), typeof(IconContent),
        new PropertyMetadata(System.Windows.Controls.Orientation.Vertical, OnOrientationChanged));

    public IconContent()
    {
        InitializeComponent();
        // Copied by hand because OnIconBrushChanged does not fire for the default brush.
        PackIcon.Foreground = IconBrush;
    }

    public ImageSource? Icon
    {
        get => (ImageSource?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public PackIconMaterialKind? Kind
    {
        get => (PackIconMaterialKind?)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush? IconBrush
    {
        get => (Brush?)GetValue(IconBrushProperty);
        set => SetValue(IconBrushProperty, value);
    }

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public System.Windows.Controls.Orientation Orientation
    {
        get => (System.Windows.Controls.Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconContent content)
        {
            content.IconImage.Source = e.NewValue as ImageSource;
            content.UpdateGlyphVisibility();
        }
    }

    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconContent content)
        {
            // Clearing Kind to null leaves the old glyph in PackIcon, and UpdateGlyphVisibility
            // then collapses it.
            if (e.NewValue is PackIconMaterialKind kind)
            {
                content.PackIcon.Kind = kind;
            }

            content.UpdateGlyphVisibility();
        }
    }

    private static void OnIconBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null brush is ignored, so the previous foreground stays.
        if (d is IconContent content && e.NewValue is Brush brush)
        {
            content.PackIcon.Foreground = brush;
        }
    }

    private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconContent content)
        {
            var text = e.NewValue as string ?? string.Empty;
            content.LabelText.Text = text;
            // Null becomes empty, and an empty or whitespace-only caption is collapsed so it takes
            // no space.
            content.LabelText.Visibility = string.IsNullOrWhiteSpace(text)
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }
    }

    private static void OnIconSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconContent content && e.NewValue is double size)
        {
            // Host, glyph and image are all sized alike, so switching between Kind and Icon keeps
            // the footprint square.
            content.IconHost.Width = size;
            content.IconHost.Height = size;
            content.PackIcon.Width = size;
            content.PackIcon.Height = size;
            content.IconImage.Width = size;
            content.IconImage.Height = size;
        }
    }

    private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IconContent content && e.NewValue is System.Windows.Controls.Orientation orientation)
        {
            content.RootPanel.Orientation = orientation;
            // Horizontal puts a 6-unit gap to the caption's left, vertical a 3-unit gap above it.
            content.LabelText.Margin = orientation == System.Windows.Controls.Orientation.Horizontal
                ? new Thickness(6, 0, 0, 0)
                : new Thickness(0, 3, 0, 0);
            content.LabelText.VerticalAlignment = VerticalAlignment.Center;
        }
    }

    private void UpdateGlyphVisibility()
    {
        // With both Kind and Icon set, only the glyph shows, and with neither set, both parts are
        // collapsed.
        var isKind = Kind.HasValue;
        PackIcon.Visibility = isKind ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        IconImage.Visibility = !isKind && Icon != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
}
