/*
 * Supplies a picture box whose Picture property reads and writes its Image, and a painter that
 * draws frames and centred text on a Graphics it is handed. The painter reuses one pen and one
 * brush, recolouring them before each draw, and Dispose releases only those two, leaving the
 * Graphics to its caller.
 */
namespace B
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	public class PictureSlot : PictureBox
	{
		public Image Picture { get {
			return this.Image;
		} set {
			this.Image = value;
		}}
	}


	public class GdiPainter : IDisposable
	{
		private Graphics graphics;
		private Pen pen = new Pen(Color.Black);
		private SolidBrush brush = new SolidBrush(Color.Black);
		public GdiPainter(Graphics graphics)
		{
			this.graphics = graphics;
		}
		/// <summary>
		/// A one-pixel 3D frame: raised is light at the top left and dark at the bottom right.
		/// </summary>
		public void DrawFrame(Rectangle bounds, Color light, Color dark, bool raised)
		{
			this.pen.Color = raised?light:dark;
			// Right and Bottom lie one past the rectangle's last pixel, so a 10 by 10 rectangle at
			// 0,0 gets edges at x 0 and x 10, 11 pixels each way.
			this.graphics.DrawLine(this.pen, bounds.Left, bounds.Bottom, bounds.Left, bounds.Top);
			this.graphics.DrawLine(this.pen, bounds.Left, bounds.Top, bounds.Right, bounds.Top);
			this.pen.Color = raised?dark:light;
			this.graphics.DrawLine(this.pen, bounds.Right, bounds.Top, bounds.Right, bounds.Bottom);
			this.graphics.DrawLine(this.pen, bounds.Right, bounds.Bottom, bounds.Left, bounds.Bottom);
		}
		public void DrawText(string text, Color colour, Font font, Rectangle bounds)
		{
			this.brush.Color = colour;
			using(StringFormat format = new StringFormat())
			{
				format.Alignment = StringAlignment.Center;
				format.LineAlignment = StringAlignment.Center;
				this.graphics.DrawString(text, font, this.brush, bounds, format);
			}
		}
		public void Dispose()
		{
			this.pen.Dispose();
			this.brush.Dispose();
		}
	}
}
