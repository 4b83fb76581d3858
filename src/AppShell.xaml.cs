/*
 * The app's navigation: the main page as root, the login page both as a shell element (for the
 * absolute route //LoginPage) and as a pushed route, and the registration and customer pages as
 * pushed routes.
 */
using PC.doc_Connect_Maui.Pages;

namespace PC.doc_Connect_Maui;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        Routing.RegisterRoute(nameof(LoginPage), typeof(LoginPage));
        Routing.RegisterRoute(nameof(RegistrationPage), typeof(RegistrationPage));
        Routing.RegisterRoute(nameof(CustomerSelectionPage), typeof(CustomerSelectionPage));
    }
}
