/*
 * Holds the states GameBase checks before it acts on mouse, toolbar and timer events, and builds
 * the small suit bitmap each Card keeps for painting.
 */
namespace D.Flow
{
	using System.Drawing;

	public enum FlowState
	{
		Ready,
		Stepping,
		AwaitingChoice,
		DealFinished,
		Won
	}

	public class CardFactory
	{
		private static readonly string[] Symbols = {"\u2660", "\u2663", "\u2666", "\u2665"};
		/// <summary>
		/// The symbol of suit value (1 spades, 2 clubs, 3 diamonds, 4 hearts) on background.
		/// </summary>
		public static Bitmap SuitImage(int value, Color background)
		{
			Bitmap image = new Bitmap(18, 20);
			// Values 3 and 4 are red; 1 and 2 are white when the background's brightness is below
			// 0.5 and black otherwise, so dark suits stay readable on dark and light backgrounds.
			Color colour = value > 2?Color.Red:(background.GetBrightness() < 0.5f?Color.White:Color.Black);
			using(Graphics graphics = Graphics.FromImage(image))
			using(Font font = new Font(FontFamily.GenericSansSerif, 11))
			using(SolidBrush brush = new SolidBrush(colour))
			{
				graphics.Clear(background);
				StringFormat format = new StringFormat();
				format.Alignment = StringAlignment.Center;
				format.LineAlignment = StringAlignment.Center;
				// A value outside 1 to 4 indexes past the symbol array and throws; the caller owns
				// the returned bitmap.
				graphics.DrawString(CardFactory.Symbols[value - 1], font, brush, new RectangleF(0, 0, 18, 20), format);
			}
			return image;
		}
	}
}
