/*
 * Builds the app by registering fonts and then services, view models and pages in the dependency
 * container, and returns the built app. Services are singletons, so every consumer shares one
 * instance. View models and pages are transient, so each resolution creates a new object. For
 * example, each new CustomerSelectionViewModel still receives the same cloud and configuration
 * service instances.
 */
using Microsoft.Extensions.Logging;
using PC.doc_Connect_Maui.Platforms.Windows;
using PC.doc_Connect_Maui.Services;
using PC.doc_Connect_Maui.ViewModels;
using PC.doc_Connect_Maui.Pages;

namespace PC.doc_Connect_Maui
{
    /// <summary>
    /// MAUI Programm-Klasse für doc-Connect
    /// Konfiguriert Services, ViewModels und Dependency Injection
    /// </summary>
    public static class MauiProgram
    {
        /// <summary>
        /// Erstellt die MAUI-App mit allen Services und Konfigurationen
        /// </summary>
        /// <returns>Konfigurierte MAUI-App</returns>
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            
            builder.UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that XAML styles use to refer to the font
                    // file.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            // Services registrieren
            builder.Services.AddSingleton<IConfigurationService, ConfigurationService>();
            builder.Services.AddSingleton<IFileService, FileService>();
            builder.Services.AddSingleton<ICloudService, CloudService>();
            builder.Services.AddSingleton<IDebugLogger, DebugLogger>();
            // App starts its update check once at start.
            builder.Services.AddSingleton<AutoUpdateService>();
            
            // Platform-spezifische Services
            builder.Services.AddSingleton<ISerialPortService, SerialPortService>();

            // ViewModels registrieren
            builder.Services.AddTransient<MainViewModel>();
            builder.Services.AddTransient<LoginViewModel>();
            builder.Services.AddTransient<RegistrationViewModel>();
            // Its constructor needs ICloudService and IConfigurationService, and both are
            // registered above as singletons.
            builder.Services.AddTransient<CustomerSelectionViewModel>();

            // Pages registrieren
            builder.Services.AddTransient<MainPage>();
            builder.Services.AddTransient<LoginPage>();
            builder.Services.AddTransient<RegistrationPage>();
            builder.Services.AddTransient<CustomerSelectionPage>();

            // Every registration has to come before this call, because the built app resolves its
            // services from this collection.
            return builder.Build();
        }
    }
}
