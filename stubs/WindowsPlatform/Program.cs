/*
 * Stand-in for the Windows platform: the start of the app on this machine. It runs the app and
 * reads typed actions, one a line, from standard input (see README):
 *   show | tap TEXT | type PLACEHOLDER = TEXT | item TEXT | double TEXT | answer yes|no
 *   pick PATH | pick cancel | wait TEXT | open PAGE-TYPE | back | quit   (a line starting with # is skipped)
 */
using WindowsPlatform;

var platform = PlatformStandIn.Start(Console.Out);
await platform.Show();


while (!platform.Terminated.IsCompleted && Console.ReadLine()?.Trim() is { } line)
{
    if (line.Length == 0 || line.StartsWith('#'))
    {
        continue;
    }
    Console.WriteLine($"> {line}");
    var (action, argument) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..].Trim()) : (line, "");
    try
    {
        await (action switch
        {
            "show" => platform.Show(),
            "tap" => platform.Tap(argument),
            "type" when argument.Split(" = ", 2) is [var placeholder, var text] => platform.Type(placeholder.Trim(), text),
            "item" => platform.TapItem(argument),
            "double" => platform.TapItem(argument, taps: 2),
            "answer" => Queue(() => platform.Answers.Enqueue(argument == "yes")),
            "pick" => Queue(() => platform.FilePicks.Enqueue(argument == "cancel" ? null : argument)),
            "wait" => platform.WaitFor(argument),
            "open" => platform.Open(argument),
            "back" => platform.Ui.Run(() => platform.Shell.GoToAsync("..")),
            "quit" => platform.Ui.Run(() => Application.Current!.Quit()),
            _ => throw new InvalidOperationException($"Unknown action '{line}'.")
        });
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[error] {ex.Message}");
    }
}
return 0;

static Task Queue(Action queue)
{
    queue();
    return Task.CompletedTask;
}
