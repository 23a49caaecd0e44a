/*
 * Models cards, positioned stacks and an abstract game control that deals, paints and routes
 * input. GameBase builds and shuffles the stock, lays out two columns, then starts a 15 ms timer:
 * while the state is Stepping each tick runs one subclass step, DealFinished triggers a bounds
 * update, and any other state stops the timer. In the Ready state a mouse press goes through
 * HandlePress and CardStack.PressAt to Press, which selects or drops the hit card. The moves list
 * records source and target slot pairs for the toolbar's Undo button.
 */
namespace D
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Windows.Forms;

	public class Card
	{
		public enum Palette
		{
			Navy = 0x000080,
			Turquoise = 0x40E0D0,
			DarkGreen = 0x006400,
			Charcoal = 0x36454F,
			Black = 0x000000,
			Taupe = 0x483C32
		}
		public byte Suit;
		public byte Rank;
		public bool Marked;
		public CardStack Stack;
		public bool FaceUp;
		public bool Selected;
		public Bitmap SuitImage;
		public Card(int suit, int rank)
		{
			this.Suit = (byte)suit;
			this.Rank = (byte)rank;
			// Each card draws its own suit bitmap on white, so the suit must be 1 to 4.
			this.SuitImage = global::D.Flow.CardFactory.SuitImage(suit, Color.White);
		}
		/// <summary>
		/// Copies only suit, rank and image; FaceUp, Selected, Marked and Stack keep this card's
		/// own values.
		/// </summary>
		public void CopyFrom(Card other)
		{
			this.Suit = other.Suit;
			this.Rank = other.Rank;
			this.SuitImage = other.SuitImage;
		}
		public void Deselect()
		{
			this.Selected = false;
		}
		public static Color ColorOf(Card.Palette colour)
		{
			// The palette values carry no alpha byte, so the inner FromArgb gives a fully
			// transparent colour; the outer call makes it opaque.
			return Color.FromArgb(255, Color.FromArgb((int)colour));
		}
		/// <summary>
		/// Maps 1, 11, 12 and 13 to letters and any other number to its digits, so 0 gives "0".
		/// </summary>
		internal static string RankName(int rank)
		{
			switch(rank)
			{
			case 1:
				return "A";
			case 11:
				return "J";
			case 12:
				return "Q";
			case 13:
				return "K";
			}
			return rank.ToString();
		}
	}


	/// <summary>
	/// A list of cards that also knows where each card is drawn; cards added through Push get their
	/// Stack pointed here.
	/// </summary>
	public class CardStack : List<Card>
	{
		private Point origin;
		/// <summary>
		/// Starts at 1 so PositionOf works before Arrange; a step of 0 would divide by zero.
		/// </summary>
		private int step = 1;
		private float stepX;
		private float stepY;
		/// <summary>
		/// Card i lies at origin + (i / step) * (dx, dy).
		/// </summary>
		public void Arrange(Point origin, int step, float dx, float dy)
		{
			this.origin = origin;
			this.step = step;
			this.stepX = dx;
			this.stepY = dy;
		}
		/// <summary>
		/// Cards share a position in groups of step: origin 10,20, step 2, dx 0 and dy 15 give
		/// index 5 two steps, so the point is 10,50. Each offset is truncated to an integer.
		/// </summary>
		public Point PositionOf(int index)
		{
			int steps = index / this.step;
			return new Point(this.origin.X + (int)(steps * this.stepX), this.origin.Y + (int)(steps * this.stepY));
		}
		public void Push(Card card)
		{
			this.Add(card);
			card.Stack = this;
		}
		public void TakeFrom(ref CardStack source, int index, bool faceUp)
		{
			Card card = source[index];
			source.RemoveAt(index);
			card.FaceUp = faceUp;
			this.Push(card);
		}
		/// <summary>
		/// A press at x, y on this stack, whose top is index: the first card down from index whose
		/// face holds the point goes to the game.
		/// </summary>
		public void PressAt(int x, int y, int index)
		{
			GameBase game = GameBase.Current;
			// Counting down from the top card means the uppermost of overlapping cards is hit
			// first; if none holds the point, nothing is pressed.
			for(; index >= 0; index--)
			{
				if(new Rectangle(this.PositionOf(index), new Size(game.cardWidth, game.cardHeight)).Contains(x, y))
				{
					game.Press(this[index]);
					return;
				}
			}
		}
	}


	/// <summary>
	/// Ranks sets how many ranks each suit gets in the deck the GameBase constructor builds.
	/// </summary>
	public class GameSettings
	{
		public int Ranks = 13;
	}


	public class Table
	{
		public Rectangle LeftColumn;
		public Rectangle RightColumn;
		public Rectangle Band;
		public Image EmptySlot;
		public string EmptyText;
		public int BaseRank;
		public bool SecondColumn;
		public int h;
	}


	public class ImageResources
	{
		/// <summary>
		/// Placeholder for the check mark, whose art is hidden in the original resources.
		/// </summary>
		public static readonly Icon CheckMark = ImageResources.Blank();
		/// <summary>
		/// Fills a 16 by 16 bitmap with silver and turns it into an icon through its handle.
		/// </summary>
		private static Icon Blank()
		{
			Bitmap image = new Bitmap(16, 16);
			using(Graphics graphics = Graphics.FromImage(image))
			{
				graphics.Clear(Color.Silver);
			}
			return Icon.FromHandle(image.GetHicon());
		}
	}


	public abstract class GameBase : Control
	{
		/// <summary>
		/// Each GameBase constructor sets this, so it names the most recently built game; PressAt
		/// reads card size from it and forwards presses to it.
		/// </summary>
		internal static GameBase Current;
		protected global::D.Flow.FlowState flowState;
		protected CardStack stock;
		protected CardStack[] slots;
		protected Table table = new Table();
		protected GameSettings settings;
		protected internal int cardWidth = 71;
		protected internal int cardHeight = 96;
		protected Rectangle statusBounds;
		/// <summary>
		/// Flat list of slot indices in pairs, source then target, one pair per card moved;
		/// UndoMove pops pairs from the end.
		/// </summary>
		protected ArrayList moves = new ArrayList();
		protected bool won;
		protected string message = "";
		protected Card selectedCard;
		/// <summary>
		/// 1 from a mouse press until the matching release; WaitForRelease polls it.
		/// </summary>
		protected int pressed;
		private Timer timer = new Timer();
		protected GameBase(GameSettings[] settings, int level, System.Reflection.Module module)
		{
			// Set before ResetLayout and the other virtual calls below, which reach subclass
			// overrides before the subclass constructor body runs.
			GameBase.Current = this;
			this.settings = settings[level];
			this.Size = new Size(496, 580);
			this.BackColor = Card.ColorOf(Card.Palette.DarkGreen);
			this.DoubleBuffered = true;
			this.statusBounds = new Rectangle(0, 0, 496, this.cardHeight >> 1);
			this.ResetLayout();
			// The card count is the first element of the first list in Snapshot; the base answers
			// 52, and an override may answer another.
			int count = (int)((ArrayList)this.Snapshot[0])[0];
			for(int index = 0; index < count; index++)
			{
				// Ranks cycle fastest, then suits: with 13 ranks, index 14 gives suit 14 / 13 % 4
				// + 1 = 2 and rank 14 % 13 + 1 = 2, and index 52 starts again at suit 1, rank 1.
				this.stock.Push(new Card(index / this.settings.Ranks % 4 + 1, index % this.settings.Ranks + 1));
			}
			Random random = new Random();
			// Fisher-Yates shuffle: each position from the end swaps with a random position at or
			// below it.
			for(int index = count - 1; index > 0; index--)
			{
				int other = random.Next(index + 1);
				Card card = this.stock[index];
				this.stock[index] = this.stock[other];
				this.stock[other] = card;
			}
			// Each column spans four slots, 0 to 3 and 4 to 7, so ResetLayout must have created
			// and arranged those stacks.
			this.table.LeftColumn = this.ColumnBounds(0);
			this.table.RightColumn = this.ColumnBounds(4);
			// Read after ResetLayout, so a BaseRank set there is used; left at 0 the text is "0".
			this.table.EmptyText = Card.RankName(this.table.BaseRank);
			Bitmap empty = new Bitmap(this.cardWidth, this.cardHeight);
			using(Graphics graphics = Graphics.FromImage(empty))
			using(Pen pen = new Pen(Card.ColorOf(Card.Palette.Charcoal)))
			{
				// One less each way keeps the outline inside the bitmap, since DrawRectangle
				// covers an extra pixel.
				graphics.DrawRectangle(pen, 0, 0, this.cardWidth - 1, this.cardHeight - 1);
			}
			this.table.EmptySlot = empty;
			this.timer.Interval = 15;
			this.timer.Tick += new EventHandler(this.OnTimerTick);
			// Subscribes to the shared static toolbar; RemoveToolbarImage detaches it when the
			// game is disposed.
			global::H.ToolbarHost.Toolbar.ButtonClick += new ToolBarButtonClickEventHandler(this.OnToolbarClick);
			this.BeginPhase();
			this.StartTimer();
		}
		private Rectangle ColumnBounds(int first)
		{
			Point top = this.slots[first].PositionOf(0);
			// Height runs from the first slot's top to the bottom of a card in the fourth: tops at
			// 60 and 360 give 360 + 96 - 60 = 396.
			return new Rectangle(top, new Size(this.cardWidth, this.slots[first + 3].PositionOf(0).Y + this.cardHeight - top.Y));
		}
		protected abstract void BeginPhase();
		protected abstract void RunStep();
		protected abstract void UpdateSlotBounds();
		protected abstract void HandlePress(int x, int y);
		protected abstract bool CanDrop(Card card);
		protected abstract void DropCard(Card card);
		protected abstract int SlotTotal { get; }
		protected virtual void ResetLayout()
		{
			this.slots = new CardStack[this.SlotTotal];
			this.stock = new CardStack();
		}
		protected virtual void RemoveToolbarImage()
		{
			global::H.ToolbarHost.Toolbar.Buttons[0].ImageIndex = 0;
			// A new delegate for the same instance and method compares equal, so this removes the
			// handler added in the constructor.
			global::H.ToolbarHost.Toolbar.ButtonClick -= new ToolBarButtonClickEventHandler(this.OnToolbarClick);
		}
		/// <summary>
		/// Undo: moves holds (source, target) slot pairs, and the target's top goes back to the source.
		/// </summary>
		protected virtual void UndoMove()
		{
			int count = this.moves.Count;
			if(count != 0)
			{
				// With moves holding 8, 9, the top card of slot 9 returns to slot 8 and the pair
				// is dropped.
				CardStack target = this.slots[(int)this.moves[count - 1]];
				this.slots[(int)this.moves[count - 2]].Push(target[target.Count - 1]);
				target.RemoveAt(target.Count - 1);
				this.moves.RemoveRange(count - 2, 2);
			}
			if(this.moves.Count == 0)
			{
				// Button 3 is toolbar index 2, the Undo button; it stays enabled while any pair
				// remains.
				GameBase.EnableButton(3, false);
			}
		}
		protected virtual ArrayList Snapshot { get {
			ArrayList cards = new ArrayList();
			cards.Add(52);
			ArrayList state = new ArrayList();
			state.Add(cards);
			return state;
		}}
		protected void StartTimer()
		{
			this.timer.Start();
		}
		private void OnTimerTick(object sender, EventArgs e)
		{
			if(this.flowState == global::D.Flow.FlowState.Stepping)
			{
				this.RunStep();
			}
			if(this.flowState == global::D.Flow.FlowState.DealFinished)
			{
				this.UpdateSlotBounds();
			}
			// Any state but Stepping stops the timer, so a later phase needs StartTimer again;
			// each tick repaints.
			if(this.flowState != global::D.Flow.FlowState.Stepping)
			{
				this.timer.Stop();
			}
			this.Invalidate();
		}
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// Presses while stepping, awaiting a choice or after a win are ignored.
			if(this.flowState == global::D.Flow.FlowState.Ready)
			{
				this.pressed = 1;
				this.HandlePress(e.X, e.Y);
				this.Invalidate();
			}
		}
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			this.pressed = 0;
		}
		internal void Press(Card card)
		{
			// Pressing the selected card again clears the selection and lets DropCard move it.
			if(card == this.selectedCard)
			{
				this.selectedCard.Deselect();
				this.selectedCard = null;
				this.DropCard(card);
			}
			else
			{
				if(this.selectedCard != null)
				{
					this.selectedCard.Deselect();
				}
				// When CanDrop refuses, selectedCard still holds the earlier card, which the step
				// below marks Selected again, so the earlier selection stays.
				if(this.CanDrop(card))
				{
					this.selectedCard = card;
				}
			}
			if(this.selectedCard != null)
			{
				this.selectedCard.Selected = true;
			}
		}
		/// <summary>
		/// Repaints, then waits up to timeout ms while the button is down; true once it is up.
		/// </summary>
		protected bool WaitForRelease(ushort timeout)
		{
			this.Refresh();
			int end = Environment.TickCount + timeout;
			while(this.pressed == 1 && Environment.TickCount < end)
			{
				// DoEvents lets the mouse-up message run OnMouseUp and clear pressed; false means
				// the timeout came first.
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			return this.pressed != 1;
		}
		protected int SlotIndex(CardStack stack)
		{
			return Array.IndexOf(this.slots, stack);
		}
		/// <summary>
		/// The strings are hidden in the original resources: this answers "#" and the number.
		/// </summary>
		protected string GetString(short id)
		{
			// An id of 5 gives "#5".
			return "#" + id;
		}
		/// <summary>
		/// Button 0 is every toolbar button, n the n-th.
		/// </summary>
		protected static void EnableButton(byte button, bool enabled)
		{
			ToolBar.ToolBarButtonCollection buttons = global::H.ToolbarHost.Toolbar.Buttons;
			if(button == 0)
			{
				foreach(ToolBarButton item in buttons)
				{
					item.Enabled = enabled;
				}
				return;
			}
			buttons[button - 1].Enabled = enabled;
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			using(Font font = new Font(FontFamily.GenericSansSerif, 10, FontStyle.Bold))
			using(SolidBrush back = new SolidBrush(Card.ColorOf(Card.Palette.Navy)))
			using(Pen frame = new Pen(Card.ColorOf(Card.Palette.Turquoise), 3))
			using(global::B.GdiPainter painter = new global::B.GdiPainter(e.Graphics))
			{
				// The stock paints first, then slots in index order, so a later slot covers an
				// earlier one where they overlap; the message goes last, centred in the status
				// strip.
				this.PaintStack(this.stock, e.Graphics, font, back, frame);
				foreach(CardStack stack in this.slots)
				{
					this.PaintStack(stack, e.Graphics, font, back, frame);
				}
				painter.DrawText(this.message, Color.White, font, this.statusBounds);
			}
		}
		private void PaintStack(CardStack stack, Graphics graphics, Font font, Brush back, Pen frame)
		{
			for(int index = 0; index < stack.Count; index++)
			{
				Card card = stack[index];
				// One pixel less than the card, so the outline fits the card's area.
				Rectangle bounds = new Rectangle(stack.PositionOf(index), new Size(this.cardWidth - 1, this.cardHeight - 1));
				if(card.FaceUp)
				{
					graphics.FillRectangle(Brushes.White, bounds);
					// Suits 3 and 4 get red rank text, matching their suit bitmaps; the bitmap
					// sits 18 pixels down, under the rank.
					graphics.DrawString(Card.RankName(card.Rank), font, card.Suit > 2?Brushes.Red:Brushes.Black, bounds.X + 2, bounds.Y + 2);
					graphics.DrawImage(card.SuitImage, bounds.X + 2, bounds.Y + 18);
				}
				else
				{
					graphics.FillRectangle(back, bounds);
				}
				graphics.DrawRectangle(Pens.Black, bounds);
				if(card.Selected)
				{
					graphics.DrawRectangle(frame, bounds);
				}
			}
		}
		private void OnToolbarClick(object sender, ToolBarButtonClickEventArgs e)
		{
			// Only toolbar index 2, Undo, is handled, and only when Ready; the selection is
			// cleared first so no moved card stays selected.
			if(this.flowState == global::D.Flow.FlowState.Ready && global::H.ToolbarHost.Toolbar.Buttons.IndexOf(e.Button) == 2)
			{
				if(this.selectedCard != null)
				{
					this.selectedCard.Deselect();
					this.selectedCard = null;
				}
				this.UndoMove();
				this.Invalidate();
			}
		}
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				// Detaching from the static toolbar stops a disposed game from answering its
				// clicks.
				this.RemoveToolbarImage();
			}
			base.Dispose(disposing);
		}
	}
}
