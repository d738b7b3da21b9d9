// The headless host's start (see HeadlessPlatform.cs): runs the app with no screen until stopped
// (Ctrl+C, SIGTERM or "quit"), printing what the shell shows, and takes a few commands on stdin:
//   login USER PASSWORD   fill the login page (server from --server) and press log in
//   goto ROUTE            shell navigation, e.g. goto //comics
//   menu [TEXT]           list the flyout's menu items, or choose the one with that text
//   alerts yes|no         the answer to accept/decline dialogs
//   show                  list the shown page's visible labels and buttons (a button by its tooltip or text)
//   press TEXT [N]        press the N-th (default first) visible button of that tooltip or text
//   items                 list the shown list's rows as their cards show them (progress, actions, status)
//   click TITLE | ACTION  click the action of the row with that title
//   vm NAME [VALUE]       run the page view model's NAME command, or print (set) its NAME property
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
// The pages' HybridWebViews run in headless Chromium (see ChromiumWebViewHandler.cs).
await app.Ui.InvokeAsync(() => ChromiumWebViewHandler.AttachWhenShown(app));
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
                case "show":
                    foreach (var shown in await app.InvokeAsync(() => Shown(app).Select(o => $"[{(o is Button ? "button" : "label")}] {Name(o)}{(o.IsEnabled ? "" : " (disabled)")}").ToList()))
                        app.Report(shown);
                    break;
                case "press":
                    var numbered = int.TryParse(words[^1], out var n);
                    var text = string.Join(' ', words[1..(numbered ? ^1 : ^0)]);
                    if (!numbered) n = 1;
                    var enabled = await app.InvokeAsync(() =>
                    {
                        var button = Shown(app).OfType<Button>().Where(o => Name(o) == text).ElementAt(n - 1);
                        button.SendClicked();
                        return button.IsEnabled;
                    });
                    app.Report($"[host] pressed {text} {n}{(enabled ? "" : " (disabled)")}");
                    break;
                case "items":
                    foreach (var row in await app.InvokeAsync(() => Rows(app).Select(o => $"[item] {((Bralarel.Client.BaseItem)o.Item).Title} ({o.Item.GetType().GetProperty("ProgressFormatted")?.GetValue(o.Item)}) | {string.Join(", ", o.ShownCommands.Where(c => !c.ShowDisplayNameAsStatusMessage).Select(c => c.DisplayName))}{string.Concat(o.StatusMessages.Select(m => " | " + m))}").ToList()))
                        app.Report(row);
                    break;
                case "click":
                    var (title, action) = (line[6..].Split('|')[0].Trim(), line.Split('|')[1].Trim());
                    await app.InvokeAsync(() =>
                    {
                        var card = Rows(app).First(o => ((Bralarel.Client.BaseItem)o.Item).Title == title);
                        var command = card.ShownCommands.First(o => o.DisplayName == action);
                        if (command.Command == null) command.Action!(card.Item); else command.Command.Execute(card.Item);
                        return true;
                    });
                    app.Report($"[host] clicked {action} on {title}");
                    break;
                case "vm":
                    var report = await app.InvokeAsync(() =>
                    {
                        var vm = app.CurrentPage!.GetType().GetProperty("DefaultViewModel")!.GetValue(app.CurrentPage)!;
                        if (vm.GetType().GetProperty(words[1] + "Command")?.GetValue(vm) is System.Windows.Input.ICommand command) { command.Execute(null); return $"ran {words[1]}"; }
                        var property = vm.GetType().GetProperty(words[1])!;
                        if (words.Length > 2) property.SetValue(vm, Convert.ChangeType(string.Join(' ', words[2..]), property.PropertyType));
                        return $"{words[1]} = {(property.GetValue(vm) is System.Collections.IList list ? string.Join(", ", list.Cast<object>().Select(o => o.GetType().GetProperty("Title")?.GetValue(o) ?? o)) : property.GetValue(vm))}";
                    });
                    app.Report($"[vm] {report}");
                    break;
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

// The shown page's labels and buttons that are visible (with every parent), in the tree's order.
static IEnumerable<View> Shown(HeadlessApp app) => app.CurrentPage!.GetVisualTreeDescendants().OfType<View>()
    .Where(o => o is Label or Button && Visible(o));

static bool Visible(Element? element) => element == null || (element is not VisualElement v || v.IsVisible) && Visible(element.Parent);

static string? Name(View view) => view is Button button
    ? ToolTipProperties.GetText(button) as string ?? button.Text
    : ((Label)view).FormattedText?.ToString() ?? ((Label)view).Text;

// The rows of the shown list (the CollectionView draws none here), each as the card it would show.
static IEnumerable<Cloud.Dralenex.Shared.Maui.Views.Card> Rows(HeadlessApp app) => app.CurrentPage!.GetVisualTreeDescendants().OfType<Bralarel.App.Views.LibraryItemsList>()
    .SelectMany(list => list.Items.ToArray().Select(item => new Cloud.Dralenex.Shared.Maui.Views.Card { Commands = list.Commands, Item = item }));
