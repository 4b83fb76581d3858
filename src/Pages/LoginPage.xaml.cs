/*
 * Builds the sign-in page from its markup and binds it to the given view model.
 */
using PC.doc_Connect_Maui.ViewModels;

namespace PC.doc_Connect_Maui.Pages;

public partial class LoginPage : ContentPage
{
	public LoginPage(LoginViewModel viewModel)
	{
		InitializeComponent();
		// The markup's compiled bindings expect a LoginViewModel as context.
		BindingContext = viewModel;
	}
}
