/*
 * Modal picker. Ask adds each (id, label) pair as a combo-box entry with the id in its Tag,
 * preselects the first entry, and returns the id chosen on OK, or null on cancel.
 */
using System.Windows;
using System.Windows.Controls;
using RendaZo.Localization;

namespace RendaZo.App;

/// <summary>
/// Picks one item out of a list of (id, label) pairs.
/// </summary>
public partial class PickItemWindow : Window
{
    public PickItemWindow()
    {
        InitializeComponent();
    }

    /// <summary>The chosen <c>id</c>, or null if cancelled.</summary>
    public string? SelectedId { get; private set; }

    public static string? Ask(Window owner, string title, IEnumerable<(string id, string label)> items)
    {
        var dialog = new PickItemWindow { Owner = owner, Title = title };
        foreach (var (id, label) in items)
        {
            dialog.ItemBox.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        }
        // With an empty list nothing is selected, so OK can only show the message and the dialog
        // can only end by cancelling.
        if (dialog.ItemBox.Items.Count > 0) dialog.ItemBox.SelectedIndex = 0;
        return dialog.ShowDialog() == true ? dialog.SelectedId : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Only an entry whose Tag is a string counts, and Ask returns that id, not the label.
        if (ItemBox.SelectedItem is ComboBoxItem { Tag: string id })
        {
            SelectedId = id;
            DialogResult = true;
        }
        else
        {
            MessageBox.Show(this, L.T("Msg.NeedImage"), L.T("App.Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
