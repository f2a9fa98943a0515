/*
 * Property sheet filled by the static Show, which copies five caller-formatted strings into its
 * text boxes and blocks until the dialog closes; nothing is read back.
 */
using System.Windows;

namespace RendaZo.App;

/// <summary>
/// File property sheet.
/// </summary>
public partial class PropertiesWindow : Window
{
    public PropertiesWindow()
    {
        InitializeComponent();
    }

    /// <summary>Opens the sheet pre-filled with these values.</summary>
    public static void Show(Window owner, string name, string path,
        string type, string size, string modified)
    {
        var dialog = new PropertiesWindow { Owner = owner };
        dialog.NameBox.Text = name;
        dialog.PathBox.Text = path;
        dialog.TypeBox.Text = type;
        dialog.SizeBox.Text = size;
        dialog.ModifiedBox.Text = modified;
        dialog.ShowDialog();
    }
}
