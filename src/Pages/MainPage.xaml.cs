/*
 * Builds the start page from its XAML and binds its controls to the given MainViewModel.
 */
using PC.doc_Connect_Maui.ViewModels;
namespace PC.doc_Connect_Maui.Pages;

public partial class MainPage : ContentPage
{
    public MainPage(MainViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;
    }
}
