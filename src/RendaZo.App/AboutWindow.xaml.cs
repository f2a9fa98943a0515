using System.Windows;

namespace RendaZo.App;

/// <summary>Information about the program.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        // Loads the XAML layout; the OK button closes the window through IsCancel.
        InitializeComponent();
    }
}
