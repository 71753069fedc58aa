// Stand-in for the game client, which can't be had here. Built as Wow.exe, it shows a window and
// closes it by itself after a few seconds, so that the launcher's handling of the game's exit runs
// and nothing is left running.
namespace DorveNor.Stubs;

internal static class GameClient
{
    [STAThread]
    private static void Main()
    {
        var window = new Form { Text = "Game client (stand-in)", ClientSize = new Size(640, 480), BackColor = Color.Black };
        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        timer.Tick += (_, _) => window.Close();
        timer.Start();
        Application.Run(window);
    }
}
