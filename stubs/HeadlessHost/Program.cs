// The headless host's start (see HeadlessPlatform.cs): runs the app with no screen until stopped
// (Ctrl+C, SIGTERM or "quit"), printing what the shell shows, and takes a few commands on stdin:
//   login USER PASSWORD   fill the login page (server from --server) and press log in
//   goto ROUTE            shell navigation, e.g. goto //comics
//   menu [TEXT]           list the flyout's menu items, or choose the one with that text
//   alerts yes|no         the answer to accept/decline dialogs
//   quit
// Options: --server URL, --data FOLDER, --alerts yes|no, --device NAME, --setting KEY=VALUE.
using System.Runtime.InteropServices;
using HeadlessHost;

var options = new HostOptions();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var value = args[i + 1];
    switch (args[i])
    {
        case "--server": options.ServerUrl = value; break;
        case "--data": options.DataDirectory = Path.GetFullPath(value); break;
        case "--alerts": options.AlertAnswer = value != "no"; break;
        case "--device": options.DeviceName = value; break;
        case "--setting": options.Settings[value.Split('=', 2)[0]] = value.Split('=', 2)[1]; break;
        default:
            Console.Error.WriteLine($"unknown option {args[i]}");
            return 2;
    }
}

await using var app = await HeadlessPlatform.StartAsync(options);
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.TrySetResult(); });

_ = Task.Run(async () =>
{
    // Without a stdin (end of input) the app keeps running until stopped.
    while (Console.ReadLine() is { } line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null: break;
                case "login": await app.LoginAsync(words[1], words[2]); break;
                case "goto": await app.GoToAsync(words[1]); break;
                case "menu" when words.Length == 1:
                    foreach (var item in await app.MenuItemsAsync()) app.Report($"[menu] {item.Text}");
                    break;
                case "menu": await app.ChooseMenuAsync(string.Join(' ', words.Skip(1))); break;
                case "alerts": app.AlertAnswer = words[1] != "no"; break;
                case "quit": stop.TrySetResult(); return;
                default: app.Report($"[host] unknown command: {line}"); break;
            }
        }
        catch (Exception ex)
        {
            app.Report($"[host] {line}: {ex.Message}");
        }
    }
});

await stop.Task;
return 0;
