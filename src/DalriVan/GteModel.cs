using System;

namespace DalriVan
{
    /// <summary>One line of the Game To Earn log: when, what, its colour (hex) and its category ("live" or "cmd").</summary>
    public sealed class GteLog { public DateTime at; public string text, color, cat; }

    /// <summary>One gift_map entry of the selected preset: the gift's name, the key sequence it sends, whether it counts as a win, and the win delta.</summary>
    public sealed class GteRow { public string name, key; public bool win; public int delta; }
}
