namespace Bralarel.App.WinUI;

/// <summary>
/// The Windows start: WinUI's application, handing over to the app's MauiProgram.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        this.InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
