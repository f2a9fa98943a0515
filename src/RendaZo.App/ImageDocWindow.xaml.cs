/*
 * Dialog that shows a disc image's summary and lets the user edit its label, Joliet and UDF
 * options. Values come first from the composition, then the image info, then fixed defaults, and
 * OK writes them back only to the composition.
 */
using System.Windows;
using RendaZo.Core;

namespace RendaZo.App;

public partial class ImageDocWindow : Window
{
    private readonly ImageComposition? _composition;

    public ImageDocWindow(ImageComposition? composition, ImageInfo? info, string path)
    {
        InitializeComponent();
        _composition = composition;
        // A null composition and a null or missing label fall through to "CDROM".
        LabelBox.Text = composition?.VolumeLabel ?? info?.VolumeLabel ?? "CDROM";
        JolietBox.IsChecked = composition?.UseJoliet ?? info?.HasJoliet ?? true;
        UdfBox.IsChecked = composition?.UseUdf ?? info?.HasUdf ?? false;
        // A missing info leaves blanks in the text and reports a size of zero.
        SummaryBox.Text = $"{path}\n{info?.FileSystem}  {info?.VolumeLabel}  {FileRow.FormatSize(info?.ImageSize ?? 0)}\n{info?.BootDescription}\n{info?.Notes}";
        CommentBox.Text = info?.Notes ?? "";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_composition != null)
        {
            // A blank label is replaced by "CDROM", and any other label is stored trimmed.
            _composition.VolumeLabel = string.IsNullOrWhiteSpace(LabelBox.Text) ? "CDROM" : LabelBox.Text.Trim();
            // IsChecked is nullable, and an indeterminate box counts as false.
            _composition.UseJoliet = JolietBox.IsChecked == true;
            _composition.UseUdf = UdfBox.IsChecked == true;
        }

        DialogResult = true;
    }
}
