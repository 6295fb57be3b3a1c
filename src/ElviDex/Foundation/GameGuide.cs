/*
 * Supplies embedded artwork and a control that paints a game's cover. The control draws a
 * published cover image when one is given; otherwise, for games with bundled art, it draws a
 * background and a character. Bundled bitmaps are loaded once, on first use, and shared by every
 * cover control.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ElviDex.Foundation
{
	/// <summary>Artwork compiled into the host.</summary>
	internal static class GameGuideAssets
	{
		/// <summary>
		/// Only the exact, case-sensitive id "sanguo" has bundled art.
		/// </summary>
		internal static bool Available(string gameId)
		{
			return string.Equals(gameId, "sanguo", StringComparison.Ordinal);
		}

		internal static Stream Open(string name)
		{
			return typeof(GameGuideAssets).Assembly.GetManifestResourceStream("ElviDex.GameGuide." + name);
		}

		/// <summary>
		/// Returns null when the resource is absent. The image is copied into a new Bitmap so the
		/// stream can be closed, because GDI+ needs the stream behind a FromStream image to stay
		/// open.
		/// </summary>
		private static Bitmap Load(string name)
		{
			using (var stream = Open(name))
			{
				if (stream == null) return null;
				using (var image = Image.FromStream(stream)) return new Bitmap(image);
			}
		}

		internal static readonly Lazy<Bitmap> Background = new Lazy<Bitmap>(() => Load("background.png"));
		internal static readonly Lazy<Bitmap> SunLiu = new Lazy<Bitmap>(() => Load("sunliu.png"));
	}

	internal sealed class GameCover : Control
	{
		private readonly Image publishedCover;
		private readonly bool useBundledArt;
		internal bool ImageVisible { get { return publishedCover != null || useBundledArt; } }
		internal bool UsesBundledMaterials { get { return useBundledArt; } }

		internal GameCover(Image publishedCover, bool useBundledArt)
		{
			this.publishedCover = publishedCover;
			this.useBundledArt = useBundledArt;
			DoubleBuffered = true;
			SetStyle(ControlStyles.ResizeRedraw, true);
			BackColor = DesktopTheme.BluePanel;
			AccessibleRole = AccessibleRole.Graphic;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (Width == 0 || Height == 0) return;
			var g = e.Graphics;
			g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			var background = publishedCover ?? (useBundledArt ? GameGuideAssets.Background.Value : null);
			if (background != null)
			{
				// Scales the image to cover the whole control, top-aligned and centred
				// horizontally. For example, a 600x300 image in a 300x200 control gives fit 0.667,
				// so it is drawn 400x200 at x -50.
				var fit = Math.Max((float)Width / background.Width, (float)Height / background.Height);
				float w = background.Width * fit, h = background.Height * fit;
				g.DrawImage(background, (Width - w) / 2f, 0, w, h);
			}
			var character = publishedCover == null && useBundledArt
				? GameGuideAssets.SunLiu.Value : null;
			if (character != null)
			{
				// The character is drawn 8% taller than the control and 6 pixels down, so its
				// lower edge is clipped.
				float ch = Height * 1.08f, cw = ch * character.Width / character.Height;
				g.DrawImage(character, (Width - cw) / 2f, 6, cw, ch);
			}
		}

		/// <summary>
		/// Disposes only the published cover it was handed; the shared lazy bitmaps stay alive.
		/// </summary>
		protected override void Dispose(bool disposing)
		{ if (disposing && publishedCover != null) publishedCover.Dispose(); base.Dispose(disposing); }
	}
}
