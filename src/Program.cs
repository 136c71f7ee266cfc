namespace Fenster;

public static class Program
{
    /// <summary>
    /// WPF needs a single-threaded apartment; App.OnStartup reads the command-line flags itself.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.Run();
    }
}
