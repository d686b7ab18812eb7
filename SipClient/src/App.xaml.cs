/*
 * Creates the application, loads its XAML-defined components, and opens a window whose root page
 * is a new AppShell.
 */
namespace SipClient;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
    {
        return new Microsoft.Maui.Controls.Window(new AppShell());
    }
}
