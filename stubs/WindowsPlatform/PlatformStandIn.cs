/*
 * Stand-in for the Windows platform: does what WinUI does for the app and no more. It sets the
 * dispatcher and the Essentials, builds the app through MauiProgram.CreateMauiApp, creates its
 * window, gives the application, the window and the shell a handler, answers alerts, creates a
 * shell page when it is shown and ends when the app quits. Its actions are those of a user: show
 * the screen, tap a button or a list item, type into an entry, answer the next alert or file pick.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using PC.doc_Connect_Maui;

namespace WindowsPlatform;

public sealed class PlatformStandIn
{
    private const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    private readonly TextWriter _output;
    private readonly TaskCompletionSource _terminated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Page? _shownPage;

    public UiThread Ui { get; } = new();
    public MauiApp App { get; private set; } = null!;
    public Shell Shell { get; private set; } = null!;
    /// <summary>Answers for the next two-button alerts; an alert with none queued is accepted.</summary>
    public Queue<bool> Answers { get; } = new();
    /// <summary>Paths for the next file picks; null, or none queued, cancels the pick.</summary>
    public Queue<string?> FilePicks { get; } = new();
    /// <summary>Every alert shown, as "title: message".</summary>
    public List<string> Alerts { get; } = new();
    /// <summary>Completes when the app quits.</summary>
    public Task Terminated => _terminated.Task;
    public Page Page => Shell.CurrentPage;

    private PlatformStandIn(TextWriter output) => _output = output;

    public static PlatformStandIn Start(TextWriter output)
    {
        var platform = new PlatformStandIn(output);
        platform.Ui.Run(platform.Launch).GetAwaiter().GetResult();
        return platform;
    }

    private void Launch()
    {
        DispatcherProvider.SetCurrent(Ui);
        Essentials.Install(_output, FilePicks);

        App = MauiProgram.CreateMauiApp();
        typeof(MauiApp).Assembly.GetType("Microsoft.Maui.MauiContextExtensions")!
            .GetMethod("InitializeAppServices", BindingFlags.Static | BindingFlags.Public)!.Invoke(null, [App]);
        var context = new MauiContext(new AlertServices(App.Services, this));

        var application = App.Services.GetRequiredService<IApplication>();
        Attach((Element)application, new ElementStandIn(this), context);
        var window = (Window)application.CreateWindow(null);
        Attach(window, new ElementStandIn(this), context);
        Shell = (Shell)window.Page!;
        Shell.Navigated += (_, _) => ShowCurrentPage();
        // A switch to another shell element waits for its page, which the platform creates.
        Shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Shell.CurrentItem)) Ui.Dispatch(ShowCurrentPage);
        };
        Attach(Shell, new ShellStandIn(), context);
        ShowCurrentPage();
    }

    private static void Attach(Element element, IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        element.Handler = handler;
    }

    /// <summary>Creates a shell page when it is shown, as the platform does, and reports it.</summary>
    private void ShowCurrentPage()
    {
        if (Shell.CurrentPage == null)
        {
            ((IShellContentController)Shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        }
        if (Shell.CurrentPage != _shownPage)
        {
            _shownPage = Shell.CurrentPage;
            _output.WriteLine($"[page] {_shownPage.Title ?? _shownPage.GetType().Name}");
        }
    }

    private Task<bool> OnAlert(Page page, AlertArguments alert)
    {
        Alerts.Add($"{alert.Title}: {alert.Message}");
        bool twoButtons = alert.Accept != null;
        bool answer = twoButtons && (Answers.Count == 0 || Answers.Dequeue());
        _output.WriteLine($"[alert] {alert.Title}: {alert.Message?.ReplaceLineEndings(" / ")} "
            + (twoButtons ? $"[{alert.Accept}] [{alert.Cancel}] -> {(answer ? alert.Accept : alert.Cancel)}" : $"[{alert.Cancel}]"));
        return Task.FromResult(answer);
    }

    // --- The user's actions, each run on the UI thread until it has finished ---

    /// <summary>Taps the button with this text, or the first one containing it, as a click would.</summary>
    public Task Tap(string text) => Ui.Run(async () =>
    {
        var button = Find<Button>(b => b.Text?.Trim() == text.Trim())
            ?? Find<Button>(b => b.Text?.Contains(text, StringComparison.OrdinalIgnoreCase) == true)
            ?? throw new InvalidOperationException($"No button '{text}' on page '{Page.Title}'.");
        if (!button.IsEnabled)
        {
            _output.WriteLine($"[tap] '{button.Text}' is disabled");
            return;
        }
        if (button.Command == null)
        {
            ((IButtonController)button).SendClicked();
        }
        else
        {
            await Execute(button.Command, button.CommandParameter);
        }
    });

    /// <summary>Types the text into the entry with this placeholder.</summary>
    public Task Type(string placeholder, string text) => Ui.Run(() =>
    {
        var entry = Find<Entry>(e => e.Placeholder == placeholder)
            ?? throw new InvalidOperationException($"No entry '{placeholder}' on page '{Page.Title}'.");
        entry.Text = text;
    });

    /// <summary>Taps (once or twice) the list item showing this text.</summary>
    public Task TapItem(string text, int taps = 1) => Ui.Run(async () =>
    {
        var item = ListItems().FirstOrDefault(i => Texts(i.View).Any(t => t.Contains(text, StringComparison.OrdinalIgnoreCase))).View
            ?? throw new InvalidOperationException($"No list item '{text}' on page '{Page.Title}'.");
        var gesture = item.GestureRecognizers.OfType<TapGestureRecognizer>().First(g => g.NumberOfTapsRequired == taps);
        await Execute(gesture.Command, gesture.CommandParameter);
    });

    /// <summary>Runs a command and, when it is asynchronous, waits until it has finished.</summary>
    private static async Task Execute(System.Windows.Input.ICommand command, object? parameter)
    {
        if (command is IAsyncRelayCommand asyncCommand)
        {
            await asyncCommand.ExecuteAsync(parameter);
        }
        else
        {
            command.Execute(parameter);
        }
    }

    /// <summary>Pushes a page that the app registers, by its full type name.</summary>
    public Task Open(string pageType) => Ui.Run(() => Shell.Navigation.PushAsync((Page)App.Services.GetRequiredService(
        typeof(MauiProgram).Assembly.GetType(pageType) ?? throw new InvalidOperationException($"No page type '{pageType}'."))));

    /// <summary>Writes the current page: title, labels, entries, buttons and list items.</summary>
    public async Task Show()
    {
        foreach (var line in await ReadScreen())
        {
            _output.WriteLine(line);
        }
    }

    /// <summary>The lines that Show writes.</summary>
    public Task<List<string>> ReadScreen() => Ui.Get(Screen);

    /// <summary>Waits until the current page shows this text, as a user waits for a screen to fill.</summary>
    public async Task WaitFor(string text, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !(await ReadScreen()).Any(line => line.Contains(text)); await Task.Delay(100))
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException($"'{text}' did not appear on page '{Page.Title}' within {seconds} s.");
            }
        }
    }

    private List<string> Screen()
    {
        var lines = new List<string> { $"== {Page.Title} ==" };
        foreach (var element in Page.GetVisualTreeDescendants().OfType<VisualElement>().Where(IsShown))
        {
            switch (element)
            {
                case Label { Text.Length: > 0 } label:
                    lines.Add($"  {label.Text}");
                    break;
                case Entry entry:
                    lines.Add($"  [{entry.Placeholder}: {(entry.IsPassword && entry.Text?.Length > 0 ? "***" : entry.Text)}]");
                    break;
                case Button button:
                    lines.Add($"  ({button.Text}){(button.IsEnabled ? "" : " disabled")}");
                    break;
            }
        }
        foreach (var (view, selected) in ListItems())
        {
            lines.Add($"  {(selected ? "*" : "-")} {string.Join("  ", Texts(view))}");
        }
        return lines;
    }

    private static bool IsShown(VisualElement element) =>
        element.IsVisible && (element.Parent is not VisualElement parent || IsShown(parent));

    private T? Find<T>(Func<T, bool> match) where T : VisualElement =>
        Page.GetVisualTreeDescendants().OfType<T>().Where(IsShown).FirstOrDefault(match);

    /// <summary>The items of the page's list, each built from the list's item template.</summary>
    private IEnumerable<(View View, bool Selected)> ListItems()
    {
        var list = Find<CollectionView>(_ => true);
        foreach (var item in list?.ItemsSource ?? Array.Empty<object>())
        {
            var view = (View)list!.ItemTemplate.CreateContent();
            view.BindingContext = item;
            view.Parent = list;
            yield return (view, Equals(item, list.SelectedItem));
        }
    }

    private static IEnumerable<string> Texts(View view) =>
        view.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t));

    /// <summary>The app's services with the platform's answer to DisplayAlert.</summary>
    private sealed class AlertServices(IServiceProvider services, PlatformStandIn platform) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            DisplayAlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? new Func<Page, AlertArguments, Task<bool>>(platform.OnAlert)
                : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType}.");
    }

    /// <summary>Handler of the application and the window; Terminate ends the platform.</summary>
    private sealed class ElementStandIn(PlatformStandIn platform) : ElementHandler<IElement, object>(
        new PropertyMapper<IElement, ElementStandIn>(),
        new CommandMapper<IElement, ElementStandIn> { ["Terminate"] = (handler, _, _) => handler.Terminate() })
    {
        protected override object CreatePlatformElement() => new();

        private void Terminate()
        {
            platform._output.WriteLine("[app] ended");
            platform._terminated.TrySetResult();
        }
    }

    private sealed class ShellStandIn() : ViewHandler<IView, object>(new PropertyMapper<IView, ShellStandIn>())
    {
        protected override object CreatePlatformView() => new();
    }
}
