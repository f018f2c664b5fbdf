// Stand-in for the game client (client/FreeStyle.exe), which can't be had here. It writes the
// argument line it received to log.txt in its working folder and exits.
using System.IO;

internal static class GameClient
{
    private static void Main(string[] args) { File.WriteAllText("log.txt", string.Join(" ", args)); }
}
