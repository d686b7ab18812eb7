/*
 * Builds the app's Shell navigation container from its XAML definition; App uses it as the window
 * root.
 */
namespace SipClient;

public partial class AppShell : Microsoft.Maui.Controls.Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
