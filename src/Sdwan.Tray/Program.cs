/*
 * Starts the tray as a single instance. A second launch only signals the running instance to open
 * its login or console window, depending on its arguments, and then exits. The first instance
 * creates both events and runs the tray context until the application ends.
 */
namespace Sdwan.Tray;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        using TraySingleInstanceGate gate = TraySingleInstanceGate.Acquire();
        bool openLogin = TrayLaunchArguments.ShouldOpenLogin(args);
        if (!gate.IsPrimary)
        {
            if (openLogin)
            {
                TraySingleInstanceGate.SignalOpenLogin();
            }
            else
            {
                TraySingleInstanceGate.SignalOpenConsole();
            }

            return;
        }

        using EventWaitHandle openConsoleEvent = gate.CreateOpenConsoleEvent();
        using EventWaitHandle openLoginEvent = gate.CreateOpenLoginEvent();
        using TrayApplicationContext context = new(TrayOptions.Load(AppContext.BaseDirectory, args), openConsoleEvent, openLoginEvent, openLogin);
        Application.Run(context);
    }
}
