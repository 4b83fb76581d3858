/*
 * The shared application: its resources hold the colour, styles and converter that the pages look
 * up, it starts the update check once without waiting for it, and its window shows AppShell.
 */
using PC.doc_Connect_Maui.Services;

namespace PC.doc_Connect_Maui;

public partial class App : Application
{
    public App(AutoUpdateService autoUpdateService)
    {
        InitializeComponent();

        _ = autoUpdateService.CheckForUpdateAsync();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }
}
