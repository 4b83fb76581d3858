/*
 * Builds the customer selection from its markup, binds it to the given view model and loads the
 * customers each time the page appears.
 */
using PC.doc_Connect_Maui.ViewModels;

namespace PC.doc_Connect_Maui.Pages;

public partial class CustomerSelectionPage : ContentPage
{
    private readonly CustomerSelectionViewModel _viewModel;

    public CustomerSelectionPage(CustomerSelectionViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The view model does not load by itself; the list is filled here.
        await _viewModel.LoadCustomersAsync();
    }
}
