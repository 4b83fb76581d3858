/*
 * Builds the registration layout, then binds it to the injected view model, which supplies the
 * field values and the register and cancel commands.
 */
using Microsoft.Maui.Controls;
using PC.doc_Connect_Maui.ViewModels;
using PC.doc_Connect_Maui.Services;

namespace PC.doc_Connect_Maui.Pages
{
    public partial class RegistrationPage : ContentPage
    {
        public RegistrationPage(RegistrationViewModel viewModel)
        {
            InitializeComponent();
            // Every binding in the layout resolves against this object, which the layout declares
            // as a RegistrationViewModel.
            BindingContext = viewModel;
        }
    }
}
