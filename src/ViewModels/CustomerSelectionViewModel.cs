/*
 * Loads the customer list through the cloud service into an observable collection and preselects
 * the first entry. On confirmation it writes the chosen customer number into the settings and
 * navigates one Shell level back. The confirm command is enabled only while a customer is selected
 * and no load is running, and the generated SelectedCustomer and IsLoading setters re-raise its
 * CanExecute. A tap only selects a customer, while a double tap selects and confirms at once. Load
 * and save errors are logged and shown as an alert instead of being thrown. LoadCustomersAsync is
 * not a command, so the page must call it itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PC.doc_Connect_Maui.Models;
using PC.doc_Connect_Maui.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace PC.doc_Connect_Maui.ViewModels
{
    /// <summary>
    /// ViewModel für die Kundenauswahl-Seite
    /// Implementiert MVVM-Pattern mit CommunityToolkit.Mvvm
    /// </summary>
    public partial class CustomerSelectionViewModel : ObservableObject
    {
        private readonly ICloudService _cloudService;
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// Liste der verfügbaren Kunden
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Customer> customers = new();

        /// <summary>
        /// Aktuell ausgewählter Kunde
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ConfirmSelectionCommand))]
        private Customer selectedCustomer;

        /// <summary>
        /// Gibt an, ob die Kundendaten geladen werden
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ConfirmSelectionCommand))]
        private bool isLoading;

        /// <summary>
        /// Status-Text für die Benutzeroberfläche
        /// </summary>
        [ObservableProperty]
        private string statusText = string.Empty;

        /// <summary>
        /// Konstruktor für CustomerSelectionViewModel
        /// </summary>
        /// <param name="cloudService">Service für Cloud-Operationen</param>
        /// <param name="configurationService">Service für Konfigurationsverwaltung</param>
        public CustomerSelectionViewModel(ICloudService cloudService, IConfigurationService configurationService)
        {
            _cloudService = cloudService;
            _configurationService = configurationService;
        }

        /// <summary>
        /// Lädt die Kundenliste von der Cloud oder aus lokalen Daten
        /// </summary>
        public async Task LoadCustomersAsync()
        {
            try
            {
                // This disables the confirm command while the load runs, and the finally block
                // re-enables it on every path.
                IsLoading = true;
                StatusText = "Lade Kundendaten...";

                var result = await _cloudService.LoadCustomersAsync();
                
                // A failed result or null Data leaves the current list and selection unchanged. An
                // empty Data list clears the list, shows "0 Kunden geladen" and keeps the previous
                // SelectedCustomer.
                if (result.Success && result.Data != null)
                {
                    // Refilling the same collection instance keeps the bound view attached, and
                    // each Add raises its own change notification.
                    Customers.Clear();
                    foreach (var customer in result.Data)
                    {
                        Customers.Add(customer);
                    }

                    if (Customers.Count > 0)
                    {
                        // With a preselected customer, the confirm command becomes available as
                        // soon as IsLoading turns false.
                        SelectedCustomer = Customers[0];
                    }

                    StatusText = $"{Customers.Count} Kunden geladen";
                    Debug.WriteLine($"CustomerSelectionViewModel: {Customers.Count} Kunden geladen");
                }
                else
                {
                    Debug.WriteLine($"CustomerSelectionViewModel: Fehler beim Laden der Kunden: {result.ErrorMessage}");
                    // A null ErrorMessage falls back to a generic message.
                    await Shell.Current.DisplayAlert("Fehler", 
                        result.ErrorMessage ?? "Fehler beim Laden der Kunden", "OK");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CustomerSelectionViewModel: Fehler beim Laden der Kunden: {ex.Message}");
                await Shell.Current.DisplayAlert("Fehler", 
                    $"Fehler beim Laden der Kunden: {ex.Message}", "OK");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Bestätigt die Kundenauswahl und navigiert zur Hauptseite
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanConfirm))]
        private async Task ConfirmSelectionAsync()
        {
            // This guard matters for the call from CustomerDoubleTapped, which bypasses
            // CanConfirm, so a null customer returns without saving or navigating.
            if (SelectedCustomer == null) return;

            try
            {
                // Ausgewählten Kunden in Einstellungen speichern
                var settings = _configurationService.GetSettings();
                // The settings object is read, changed in this one field and saved back, so its
                // other fields are written as GetSettings returned them.
                settings.SelectedCustomerNumber = SelectedCustomer.CustomerNumber;
                // Navigation follows only after the save has finished, and a failing save jumps to
                // the catch so the page stays open.
                await _configurationService.SaveSettingsAsync(settings);

                Debug.WriteLine($"CustomerSelectionViewModel: Kunde ausgewählt: {SelectedCustomer.CustomerNumber}");

                // Zurück zur Hauptseite navigieren
                await Shell.Current.GoToAsync("..");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"CustomerSelectionViewModel: Fehler bei der Kundenauswahl: {ex.Message}");
                await Shell.Current.DisplayAlert("Fehler", 
                    $"Fehler bei der Auswahl: {ex.Message}", "OK");
            }
        }

        /// <summary>
        /// Prüft, ob die Bestätigung möglich ist
        /// </summary>
        /// <returns>True wenn ein Kunde ausgewählt ist</returns>
        private bool CanConfirm() => SelectedCustomer != null && !IsLoading;

        /// <summary>
        /// Wählt einen Kunden per Tap aus
        /// </summary>
        /// <param name="customer">Der anzuwählende Kunde</param>
        [RelayCommand]
        private void CustomerTapped(Customer customer)
        {
            // The generated setter re-evaluates ConfirmSelectionCommand's CanExecute.
            SelectedCustomer = customer;
        }

        /// <summary>
        /// Wählt einen Kunden per Doppelklick aus und bestätigt sofort
        /// </summary>
        /// <param name="customer">Der anzuwählende Kunde</param>
        [RelayCommand]
        private async Task CustomerDoubleTapped(Customer customer)
        {
            SelectedCustomer = customer;
            // This method call runs even while IsLoading is true, because CanConfirm only gates
            // the command and not the method.
            await ConfirmSelectionAsync();
        }
    }
}
