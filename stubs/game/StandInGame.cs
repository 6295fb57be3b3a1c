// Stand-in game (stubs/game). The real games are engine programs that can't be had here; this small
// window takes the game's command line (-c code -lan n -plat-type 7 -game n -api-base origin
// -box-session id), shows what it got, and exits when it is closed. The build zips it into the
// package that the central stand-in serves at /api/v1/game-packages/<sha256>.zip.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElviDex.StandIn
{
    static class StandInGame
    {
        [STAThread]
        static void Main(string[] args)
        {
            var text = "Command line:\r\n" + string.Join(" ", args) + "\r\n\r\n";
            for (int i = 0; i + 1 < args.Length; i++) if (args[i].StartsWith("-")) text += args[i].TrimStart('-') + " = " + (args[i] == "-c" ? "(" + args[i + 1].Length + " characters)" : args[i + 1]) + "\r\n";
            foreach (var name in new[] { "ELVIDEX_API_BASE", "ELVIDEX_GAME_SESSION", "ELVIDEX_LANGUAGE" }) text += "\r\n" + name + " = " + Environment.GetEnvironmentVariable(name);
            Console.WriteLine(string.Join(" ", args));
            var form = new Form { Text = "Stand-in game", ClientSize = new Size(560, 320) };
            form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = text });
            Application.Run(form);
        }
    }
}
