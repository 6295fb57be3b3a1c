using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalriVan
{
    /// <summary>
    /// Presses key sequences in the foreground window (the game), one after another on a background
    /// thread. A sequence is words split by spaces; a word is a special key (up, down, left, right,
    /// space, enter) or letters and digits pressed one by one, so "yy" presses y twice and "a b"
    /// presses a then b. Clear drops what has not been pressed yet.
    /// </summary>
    public static class GteKeys
    {
        [StructLayout(LayoutKind.Sequential)] struct KeyInput { public ushort vk, scan; public uint flags, time; public IntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] struct MouseInput { public int dx, dy; public uint data, flags, time; public IntPtr extra; }
        // Windows' INPUT: a DWORD type, then a union as large as MOUSEINPUT aligned to a pointer
        // (40 bytes on x64 with the union at 8, 28 on x86 with it at 4); SendInput refuses other sizes.
        [StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public MouseInput mouse; [FieldOffset(0)] public KeyInput key; }
        [StructLayout(LayoutKind.Sequential)] struct Input { public uint type; public InputUnion input; }
        [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, Input[] inputs, int size);

        static readonly BlockingCollection<Tuple<int, ushort[], int>> queue = new BlockingCollection<Tuple<int, ushort[], int>>();
        static int generation;
        static Thread worker;

        static readonly Dictionary<string, ushort> Special = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
            { { "up", 0x26 }, { "down", 0x28 }, { "left", 0x25 }, { "right", 0x27 }, { "space", 0x20 }, { "enter", 0x0D } };

        static ushort[] Parse(string sequence)
        {
            var keys = new List<ushort>();
            foreach (var word in (sequence ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ushort special;
                if (Special.TryGetValue(word, out special)) { keys.Add(special); continue; }
                foreach (char c in word.ToUpperInvariant()) if (c >= 'A' && c <= 'Z' || c >= '0' && c <= '9') keys.Add(c);
            }
            return keys.ToArray();
        }

        /// <summary>Presses the sequence the given number of times, waiting delayMs between presses.</summary>
        public static void Enqueue(string sequence, int times, int delayMs)
        {
            var keys = Parse(sequence);
            if (keys.Length == 0 || times < 1) return;
            lock (queue) if (worker == null) { worker = new Thread(Run) { IsBackground = true, Name = "GteKeys" }; worker.Start(); }
            for (int i = 0; i < times; i++) queue.Add(Tuple.Create(Volatile.Read(ref generation), keys, Math.Max(0, delayMs)));
        }

        public static void Clear() { Interlocked.Increment(ref generation); }

        static void Run()
        {
            foreach (var item in queue.GetConsumingEnumerable())
                foreach (var key in item.Item2)
                {
                    if (item.Item1 != Volatile.Read(ref generation)) break;
                    var press = new[] { new Input { type = 1, input = new InputUnion { key = new KeyInput { vk = key } } }, new Input { type = 1, input = new InputUnion { key = new KeyInput { vk = key, flags = 2 } } } };
                    SendInput(2, press, Marshal.SizeOf(typeof(Input)));
                    Thread.Sleep(item.Item3);
                }
        }
    }
}
