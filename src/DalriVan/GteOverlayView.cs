using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DalriVan
{
    /// <summary>
    /// Overlay panel whose content depends on Kind: "jar" hosts a falling-gift canvas, while
    /// "likers", "gifters", "win" and any other value build a StackPanel. Only the jar branch sets
    /// jar and only the others set list.
    /// </summary>
    public class GteOverlayView : Grid
    {
        public readonly string Kind;
        /// <summary>
        /// Fingerprint of the data last drawn. Update compares against it and skips rebuilding the
        /// children when nothing visible changed.
        /// </summary>
        string signature = "";
        readonly StackPanel list;
        GteJarCanvas jar;

        public GteOverlayView(string kind)
        {
            Kind = kind;
            ClipToBounds = true;
            if (kind == "jar") { jar = new GteJarCanvas(); Children.Add(jar); }
            else
            {
                list = new StackPanel { Margin = new Thickness(12) };
                Children.Add(list);
            }
            // The view registers with the hub only while it is in the visual tree, so an unloaded
            // overlay stops receiving updates.
            Loaded += (s, e) => GteOverlayHub.Add(this);
            Unloaded += (s, e) => GteOverlayHub.Remove(this);
        }

        static TextBlock T(string text, double size, Brush color, FontWeight weight)
        {
            return new TextBlock
            {
                Text = text, FontSize = size, Foreground = color, FontWeight = weight,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 1, Opacity = 0.7 }
            };
        }

        /// <summary>
        /// Returns the dictionaries found under key. Non-dictionary entries are dropped, and a
        /// missing key, a null s or a non-enumerable value gives an empty list rather than null.
        /// </summary>
        static List<Dictionary<string, object>> Rows(Dictionary<string, object> s, string key)
        {
            var a = new List<Dictionary<string, object>>();
            object v;
            if (s != null && s.TryGetValue(key, out v) && v is System.Collections.IEnumerable)
                foreach (var o in (System.Collections.IEnumerable)v)
                    if (o is Dictionary<string, object>) a.Add((Dictionary<string, object>)o);
            return a;
        }

        /// <summary>
        /// The jar view ignores the state and only consumes drops. The other views redraw from s
        /// when their signature changes.
        /// </summary>
        public void Update(Dictionary<string, object> s, List<Dictionary<string, object>> drops, bool cleared)
        {
            var cfg = GteData.Sub(s, "config");
            var win = GteData.Sub(cfg, "win");
            if (Kind == "jar")
            {
                // Config scale is a percentage with 100 as the default. It is floored at 0.4, so
                // 20 becomes 0.4 and 150 becomes 1.5.
                jar.Scale = Math.Max(0.4, GteData.Int(GteData.Sub(cfg, "jar"), "scale", 100) / 100.0);
                // Clearing runs before queuing so that drops arriving in the same update survive
                // the reset.
                if (cleared) jar.Clear();
                // Each drop queues one picture per unit of count, capped at 50. A count of zero or
                // less queues nothing.
                if (drops != null) foreach (var d in drops)
                    for (int k = Math.Min(50, GteData.Int(d, "count", 1)); k > 0; k--)
                        jar.Queue(GteData.Str(d, "file"));
                return;
            }

            var totals = GteData.Sub(s, "totals");

            if (Kind == "likers" || Kind == "gifters")
            {
                var rows = Rows(s, Kind);
                // The avatar enters the key only by its length, so a changed avatar of equal
                // length does not trigger a redraw.
                string key = string.Join("|", rows.Select(r =>
                    GteData.Str(r, "viewer") + ":" + GteData.Str(r, "score") + ":" + GteData.Str(r, "avatar").Length));
                // The Children.Count check forces the first draw even when the first key equals
                // the initial empty signature.
                if (key == signature && list.Children.Count > 0) return;
                signature = key; list.Children.Clear();
                list.Children.Add(T(Kind == "likers" ? "❤️ TOP LIKERS" : "🎁 TOP GIFTERS",
                    22, Brushes.White, FontWeights.Black));
                if (rows.Count == 0)
                {
                    var wait = T(AppLanguage.T("รอข้อมูลจาก LIVE…"), 14,
                        new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)), FontWeights.SemiBold);
                    wait.Margin = new Thickness(0, 10, 0, 0);
                    list.Children.Add(wait);
                }
                // Colours for ranks 1 to 5. The loop stops at five rows, so the index never
                // exceeds these arrays.
                string[] medal = { "#FFC94A", "#C9D6E3", "#E39B5B", "#33FFFFFF", "#33FFFFFF" };
                string[] medalInk = { "#2A1C00", "#102030", "#2A1400", "#FFFFFF", "#FFFFFF" };
                for (int i = 0; i < rows.Count && i < 5; i++)
                {
                    var r = rows[i];
                    var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                    foreach (double wdt in new double[] { 34, 52, 0, 0 }) row.ColumnDefinitions.Add(
                        new ColumnDefinition { Width = wdt == 0 ? GridLength.Auto : new GridLength(wdt) });
                    // Column 2 is switched to star width, so the name takes the leftover space and
                    // trims with an ellipsis instead of pushing the score off.
                    row.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                    var card = new Border {
                        Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
                        CornerRadius = new CornerRadius(14)
                    };
                    Grid.SetColumnSpan(card, 4); row.Children.Add(card);
                    var badge = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Ui.B(medal[i]),
                        Margin = new Thickness(8, 8, 0, 8) };
                    badge.Child = new TextBlock { Text = (i + 1).ToString(), FontWeight = FontWeights.Black,
                        Foreground = Ui.B(medalInk[i]), HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center};
                    row.Children.Add(badge);
                    var avatar = Ui.Avatar(GteData.Str(r, "avatar"),
                        GteData.Str(r, "name", GteData.Str(r, "viewer", "?")), 40);
                    avatar.Margin = new Thickness(6, 0, 0, 0); Grid.SetColumn(avatar, 1); row.Children.Add(avatar);
                    var name = T(GteData.Str(r, "name") != "" ? GteData.Str(r, "name") : GteData.Str(r, "viewer"),
                        16, Brushes.White, FontWeights.Bold);
                    name.Margin = new Thickness(8, 0, 8, 0); Grid.SetColumn(name, 2); row.Children.Add(name);
                    string prefix = Kind == "likers" ? "❤ " : "💎 ";
                    var score = T(prefix + GteData.Int(r, "score", 0).ToString("#,0"), 16,
                        Brushes.White, FontWeights.Black);
                    score.Margin = new Thickness(0, 0, 12, 0); Grid.SetColumn(score, 3); row.Children.Add(score);
                    list.Children.Add(row);
                }
                return;
            }

            if (Kind == "win")
            {
                var newSignature = GteData.Str(win, "count") + "/" + GteData.Str(win, "max") + GteData.Str(win, "color") + GteData.Str(win, "size") + GteData.Str(win, "label");
                if (newSignature == signature) return;
                signature = newSignature;
                list.Children.Clear();
                int max = GteData.Int(win, "max", 10);
                // A colour string that Ui.B cannot parse falls back to white instead of failing
                // the update.
                Brush c; try { c = Ui.B(GteData.Str(win, "color", "#ffffff")); } catch { c = Brushes.White; }
                var label = T(GteData.Str(win, "label", "WIN") + " " + GteData.Int(win, "count", 0)
                    + (max > 0 ? " / " + max : ""), Math.Max(20, GteData.Int(win, "size", 64)), c, FontWeights.Black);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.9 };
                list.VerticalAlignment = VerticalAlignment.Center;
                // DownOnly lets a large font shrink to fit the overlay but never enlarges small
                // text.
                list.Children.Add(new Viewbox { Child = label, StretchDirection = StretchDirection.DownOnly });
                return;
            }

            {
                // The totals signature concatenates values without separators, so different splits
                // of the same digits compare equal.
                var newSignature = GteData.Str(totals, "likes") + GteData.Str(totals, "gifts") + GteData.Str(totals, "diamonds") + GteData.Str(win, "count");
                // As with the rankings, the first draw happens even when every value is empty.
                if (newSignature == signature && list.Children.Count > 0) return;
                signature = newSignature; list.Children.Clear();
                var wrap = new WrapPanel(); list.Children.Add(wrap);
                string[] items = {
                    "❤️ " + GteData.Int(totals, "likes", 0).ToString("#,0"), "🎁 " + GteData.Int(totals, "gifts", 0).ToString("#,0"),
                    "💎 " + GteData.Int(totals, "diamonds", 0).ToString("#,0"), "🏆 " + GteData.Int(win, "count", 0)
                };
                foreach (var msg in items) wrap.Children.Add(new Border {
                    Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
                    CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 10, 10),
                    Child = T(msg, 20, Brushes.White, FontWeights.Black)
                });
            }
        }
    }

    /// <summary>
    /// Position-based (Verlet) simulation: velocity is never stored and is taken as x - px, y - py
    /// each step. Coordinates are in a fixed 500 x 580 space.
    /// </summary>
    public class GteJarSim
    {
        public class Item {
            public double x, y, px, py, rot, vrot, finalRot, r = 15, alpha = 1;
            public string img;
            public bool overflow, sleep, dying; public int still, rim;
        }
        public readonly List<Item> Items = new List<Item>();
        readonly Random rnd = new Random();
        public const double W = 500, H = 580, Cx = W / 2;
        public const double Jt = 290, Jb = 570, Jx1 = 140, Jx2 = Jx1 + 220, Nx1 = 164, Nx2 = 336, NeckH = 32, Size = 32, R = 15;
        public const double InX1 = 156, InX2 = 344, FloorIn = 554, Ground = 570;
        public const double G = 0.42; public const int Max = 170, Iter = 10;
        /// <summary>
        /// Solid blocks {left, top, right, bottom} of the jar seen from outside: the neck, then the
        /// body. They are used for items that have overflowed.
        /// </summary>
        static readonly double[][] Boxes = { new[] { 160d, Jt, 340d, 322d }, new[] { Jx1, 322d, Jx2, Jb } };

        public void Add(string img)
        {
            // Items spawn above the top edge, between 0 and 40 px higher than Size. py = y - 3
            // gives them an initial downward speed of 3.
            double x = 186 + rnd.NextDouble() * 128, y = -Size - rnd.NextDouble() * 40;
            Items.Add(new Item { x = x, y = y, px = x, py = y - 3, rot = (rnd.NextDouble() - .5) * 70,
                vrot = (rnd.NextDouble() - .5) * 3, finalRot = (rnd.NextDouble() - .5) * 60, img = img });
            // A new item wakes sleepers high in the pile (y < 380) so the upper layer can settle
            // around it.
            foreach (var q in Items) if (q.sleep && q.y < 380) { q.sleep = false; q.still = 0; }
            // Over Max live items, one item starts fading out, preferring one that has spilled
            // outside. It is only flagged here and removed later in Step once alpha reaches 0.
            if (Items.Count(q => !q.dying) > Max)
            {
                var d = Items.FirstOrDefault(q => q.overflow && !q.dying) ?? Items.FirstOrDefault(q => !q.dying);
                if (d != null) d.dying = true;
            }
        }
        public void Clear() { Items.Clear(); }

        /// <summary>
        /// Inner wall x-limits at height y. They hold 168/332 down to Jt + 32, then widen along an
        /// ease-out curve over 36 px. At y = Jt + 68, f = 1, which gives 156/344.
        /// </summary>
        public static void Walls(double y, out double l, out double r)
        {
            const double up = Jt + 32;
            if (y < up) { l = 168; r = 332; return; }
            double t = Math.Min(1, (y - up) / 36);
            double f = 1 - (1 - t) * (1 - t);
            l = 168 - 12 * f; r = 332 + 12 * f;
        }

        static void Inside(Item p)
        {
            if (p.y + p.r > FloorIn) p.y = FloorIn - p.r;
            if (p.y + p.r * .5 > Jt) { Walls(p.y, out double wl, out double wr);
                if (p.x - p.r < wl) p.x = wl + p.r; else if (p.x + p.r > wr) p.x = wr - p.r; }
            // Rounds the two bottom corners. Centres are at x 178/322 and y Jt + 242 (532), with a
            // 22 px radius less the item radius. With r = 15, an item stays within 7 px of the
            // centre.
            foreach (double pX in new[] { 178d, 322d }) {
                double dx = p.x - pX, dy = p.y - (Jt + 242);
                if (dy > 0 && (pX < Cx ? dx < 0 : dx > 0)) { double d = Math.Sqrt(dx * dx + dy * dy), ed = 22d - p.r;
                    if (d > ed && ed > 0) { p.x = pX + dx / d * ed; p.y = Jt + 242 + dy / d * ed; } } }
        }

        static bool Outside(Item p)
        {
            bool angled = false;
            foreach (var b in Boxes)
            {
                double bj = b[0], bt = b[1], br2 = b[2], bb = b[3];
                double cx = Math.Max(bj, Math.Min(p.x, br2)), cy = Math.Max(bt, Math.Min(p.y, bb));
                double dx = p.x - cx, dy = p.y - cy, dsq = dx * dx + dy * dy;
                if (dsq < p.r * p.r) { double dd = Math.Sqrt(dsq);
                    // A centre lying exactly on the box leaves no push direction, so the item is
                    // pushed out of the nearest face. If it came from above the box top, it always
                    // goes onto the top.
                    if (dd == 0) { double dl = p.x-bj,dr=br2-p.x,du=p.y-bt;double m=p.py<bt?du:Math.Min(dl,Math.Min(dr,du));if(m==du){p.y=bt-p.r;angled=true;}else if(m==dl)p.x=bj-p.r;else p.x=br2+p.r;}
                    else { p.x += dx / dd * (p.r-dd); p.y += dy / dd * (p.r-dd); if (dy / dd < -.6) angled = true; } }
            }
            // The result is true when an item rests on a top face, so the caller can nudge it off
            // the ledge.
            if (p.y + p.r > Ground) p.y = Ground - p.r;
            return angled;
        }

        public void Step()
        {
            bool removed = false;
            // Each step lowers alpha by 0.025, so a fading item lasts 40 steps. Removal wakes
            // everything, because the gap left behind needs settling.
            foreach (var p in Items) if (p.dying) { p.alpha -= .025; if (p.alpha <= 0) removed = true; }
            if (removed) { Items.RemoveAll(p => p.alpha <= 0); foreach (var p in Items) { p.sleep = false; p.still = 0; } }
            var arr = Items;
            for (int i = 0, n = arr.Count; i < n; i++)
            {
                var p = arr[i];
                if (p.sleep) { p.px = p.x; p.py = p.y; continue; }
                // Overflowed items keep more horizontal speed (0.985 against 0.94) so they slide
                // off the rim.
                double vx = (p.x - p.px) * (p.overflow ? .985 : .94), vy = (p.y - p.py) * .995 + G;
                double sp = Math.Sqrt(vx * vx + vy * vy);
                // Speed is capped at 14 px per step, under the 30 px item diameter, so fast items
                // cannot tunnel through each other.
                if (sp > 14) { vx *= 14 / sp; vy *= 14 / sp; }
                p.px = p.x; p.py = p.y; p.x += vx; p.y += vy;
                p.rot += p.vrot; p.vrot *= .92;
            }
            const int Iter = GteJarSim.Iter; int iter;
            // Spatial hash with 32 px cells and key cx*1000+cy. Pairs are built once per step from
            // positions after integration and reused in every iteration, and j > iA lists each
            // pair once.
            var cells = new Dictionary<long, List<int>>();
            for (int iA = 0, nA = arr.Count; iA < nA; iA++)
            { var pA = arr[iA]; long key = (long)Math.Floor(pA.x / 32) * 1000 + (long)Math.Floor(pA.y / 32);
              if (!cells.TryGetValue(key, out List<int> cellA)) cells[key] = cellA = new List<int>();
              cellA.Add(iA); }
            var pairs = new List<int>();
            for (int iA = 0, nA = arr.Count; iA < nA; iA++)
            { var pA = arr[iA]; long cx = (long)Math.Floor(pA.x / 32), cy = (long)Math.Floor(pA.y / 32);
              for (int cxO = -1; cxO <= 1; cxO++) for (int cyO = -1; cyO <= 1; cyO++)
              if (cells.TryGetValue((cx + cxO) * 1000 + cy + cyO, out List<int> cellA))
              foreach (int j in cellA) if (j > iA) { pairs.Add(iA); pairs.Add(j); } }
            for (iter = 0; iter < Iter; iter++)
            {
                for (int k = 0; k < pairs.Count; k += 2)
                {
                    var a = arr[pairs[k]]; var b = arr[pairs[k + 1]];
                    double dx = a.x - b.x, dy = a.y - b.y, d = Math.Sqrt(dx * dx + dy * dy), dm = a.r + b.r;
                    if (d == 0) d = .01;
                    if (d >= dm) continue;
                    if (a.sleep && b.sleep && dm - d < 3) continue;
                    double ovl = dm - d, q = dx / d, w = dy / d;
                    // Overlap is split unevenly: the upper item moves 65% and the lower one 35%,
                    // so piles hold up. A sleeping item takes only about 5% of the push.
                    double ma = a.sleep ? .05 : b.y > a.y ? .65 : .35, mb = b.sleep ? .05 : 1 - (a.sleep ? .05 : ma);
                    if (a.sleep) mb = .95; double mf = ma + mb; ma /= mf; mb /= mf;
                    a.x += q * ovl * ma; a.y += w * ovl * ma; b.x -= q * ovl * mb; b.y -= w * ovl * mb;
                    // A deep overlap of over 3 px wakes both items.
                    if (ovl > 3) { if (a.sleep) { a.sleep = false; a.still = 0; } if (b.sleep) { b.sleep = false; b.still = 0; } }
                }
                // The ledge nudge applies only on the final iteration, 0.6 px away from the
                // centre.
                foreach (var p in arr) { if (p.overflow) { if (Outside(p) && iter == Iter - 1) p.x += p.x < Cx ? -.6 : .6; } else Inside(p);
                    if (p.x - p.r < 0) p.x = p.r; else if (p.x + p.r > W) p.x = W - p.r; }
            }
            foreach (var p in arr)
            {
                if (p.sleep) continue;
                // After the constraints, upward speed is capped at 2.5 and horizontal speed at 5,
                // which damps the kick from the position corrections.
                if (p.y - p.py < -2.5) p.py = p.y + 2.5;
                double hv = p.x - p.px; if (Math.Abs(hv) > 5) p.px = p.x - Math.Sign(hv) * 5;
                if (!p.overflow)
                {
                    // An item above the neck but outside its x-range has missed the opening and
                    // switches to the outside rules.
                    if (p.y < Jt + p.r && (p.x < 168 || p.x > 332)) { p.overflow = true; p.rim = 0; }
                    else
                    {
                        // An item that hangs nearly still above y 286 for more than 6 steps is
                        // treated as stuck on the rim and is pushed out with sideways speed.
                        bool rm = Math.Abs(p.y - p.py) < .8 && p.y < 286;
                        p.rim = !rm ? 0 : p.rim + 1;
                        if (p.rim > 6) { p.overflow = true; p.px = p.x - (p.x < Cx ? -1.2 : 1.2); }
                    }
                }
                else if (p.x > 168 + p.r && p.x < 332 - p.r && p.y > Jt - p.r + 6 && p.y < 322) { p.overflow = false; p.rim = 0; }
                double d = Math.Sqrt((p.x - p.px) * (p.x - p.px) + (p.y - p.py) * (p.y - p.py));
                bool inJar = p.overflow ? p.y < 296 && p.x > Jx1 && p.x < Jx2 : p.y < Jt;
                // An item sleeps after more than 8 steps moving under 0.12 px, but never while
                // still above the jar (or the neck, for outside items).
                if (!inJar && d < .12) { if (++p.still > 8) p.sleep = true; } else p.still = 0;
                // Slow or sleeping items ease toward finalRot by 15% per step and snap once within
                // 0.5 degrees.
                if (p.sleep || d < .3) { double r2 = p.finalRot - p.rot; p.rot += Math.Abs(r2) > .5 ? r2 * .15 : r2; p.vrot = 0; }
            }
        }
    }
}
