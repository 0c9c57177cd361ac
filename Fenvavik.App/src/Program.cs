using Velopack;
using Fenvavik.Platform;

namespace Fenvavik.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack owns first launch, install, update and uninstall.
        VelopackApp.Build().Run();

        // Claim the one-instance identity before WPF creates any windows.
        AppIdentity.Claim();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
