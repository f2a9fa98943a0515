/*
 * A three-way prompt. Ask shows it modally and returns Save or Discard from the matching button,
 * and Cancel whenever the dialog closes any other way.
 */
using System.Windows;

namespace RendaZo.App;

/// <summary>Ask whether unsaved changes are saved, discarded or the action canceled.</summary>
public partial class ConfirmSaveWindow : Window
{
    /// <summary>
    /// Starts as Cancel, so closing the window without pressing a button keeps that answer.
    /// </summary>
    public UnsavedChoice Choice { get; private set; } = UnsavedChoice.Cancel;

    public ConfirmSaveWindow()
    {
        InitializeComponent();
    }

    public static UnsavedChoice Ask(Window owner)
    {
        var dialog = new ConfirmSaveWindow { Owner = owner };
        if (dialog.ShowDialog() != true)
        {
            return UnsavedChoice.Cancel;
        }

        return dialog.Choice;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedChoice.Save;
        DialogResult = true;
    }

    private void DontSave_Click(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedChoice.Discard;
        DialogResult = true;
    }
}
