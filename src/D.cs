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
			this.SuitImage = global::D.Flow.CardFactory.SuitImage(suit, Color.White);
		}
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
			return Color.FromArgb(255, Color.FromArgb((int)colour));
		}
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


	public class CardStack : List<Card>
	{
		private Point origin;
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
			for(; index >= 0; index--)
			{
				if(new Rectangle(this.PositionOf(index), new Size(game.p, game.q)).Contains(x, y))
				{
					game.Press(this[index]);
					return;
				}
			}
		}
	}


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
		internal static GameBase Current;
		protected global::D.Flow.FlowState t;
		protected CardStack m;
		protected CardStack[] r;
		protected Table l = new Table();
		protected GameSettings o;
		protected internal int p = 71;
		protected internal int q = 96;
		protected Rectangle k;
		protected ArrayList j = new ArrayList();
		protected bool n;
		protected string w = "";
		protected Card J;
		protected int a;
		private Timer timer = new Timer();
		protected GameBase(GameSettings[] settings, int level, System.Reflection.Module module)
		{
			GameBase.Current = this;
			this.o = settings[level];
			this.Size = new Size(496, 580);
			this.BackColor = Card.ColorOf(Card.Palette.DarkGreen);
			this.DoubleBuffered = true;
			this.k = new Rectangle(0, 0, 496, this.q >> 1);
			this.ResetLayout();
			int count = (int)((ArrayList)this.Snapshot[0])[0];
			for(int index = 0; index < count; index++)
			{
				this.m.Push(new Card(index / this.o.Ranks % 4 + 1, index % this.o.Ranks + 1));
			}
			Random random = new Random();
			for(int index = count - 1; index > 0; index--)
			{
				int other = random.Next(index + 1);
				Card card = this.m[index];
				this.m[index] = this.m[other];
				this.m[other] = card;
			}
			this.l.LeftColumn = this.ColumnBounds(0);
			this.l.RightColumn = this.ColumnBounds(4);
			this.l.EmptyText = Card.RankName(this.l.BaseRank);
			Bitmap empty = new Bitmap(this.p, this.q);
			using(Graphics graphics = Graphics.FromImage(empty))
			using(Pen pen = new Pen(Card.ColorOf(Card.Palette.Charcoal)))
			{
				graphics.DrawRectangle(pen, 0, 0, this.p - 1, this.q - 1);
			}
			this.l.EmptySlot = empty;
			this.timer.Interval = 15;
			this.timer.Tick += new EventHandler(this.OnTimerTick);
			global::H.ToolbarHost.Toolbar.ButtonClick += new ToolBarButtonClickEventHandler(this.OnToolbarClick);
			this.BeginPhase();
			this.U();
		}
		private Rectangle ColumnBounds(int first)
		{
			Point top = this.r[first].PositionOf(0);
			return new Rectangle(top, new Size(this.p, this.r[first + 3].PositionOf(0).Y + this.q - top.Y));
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
			this.r = new CardStack[this.SlotTotal];
			this.m = new CardStack();
		}
		protected virtual void RemoveToolbarImage()
		{
			global::H.ToolbarHost.Toolbar.Buttons[0].ImageIndex = 0;
			global::H.ToolbarHost.Toolbar.ButtonClick -= new ToolBarButtonClickEventHandler(this.OnToolbarClick);
		}
		/// <summary>
		/// Undo: j holds (source, target) slot pairs, and the target's top goes back to the source.
		/// </summary>
		protected virtual void RecordMove()
		{
			int count = this.j.Count;
			if(count != 0)
			{
				CardStack target = this.r[(int)this.j[count - 1]];
				this.r[(int)this.j[count - 2]].Push(target[target.Count - 1]);
				target.RemoveAt(target.Count - 1);
				this.j.RemoveRange(count - 2, 2);
			}
			if(this.j.Count == 0)
			{
				GameBase.T((byte)3, false);
			}
		}
		protected virtual ArrayList Snapshot { get {
			ArrayList cards = new ArrayList();
			cards.Add(52);
			ArrayList state = new ArrayList();
			state.Add(cards);
			return state;
		}}
		protected void U()
		{
			this.timer.Start();
		}
		private void OnTimerTick(object sender, EventArgs e)
		{
			if(this.t == global::D.Flow.FlowState.Stepping)
			{
				this.RunStep();
			}
			if(this.t == global::D.Flow.FlowState.DealFinished)
			{
				this.UpdateSlotBounds();
			}
			if(this.t != global::D.Flow.FlowState.Stepping)
			{
				this.timer.Stop();
			}
			this.Invalidate();
		}
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if(this.t == global::D.Flow.FlowState.Ready)
			{
				this.a = 1;
				this.HandlePress(e.X, e.Y);
				this.Invalidate();
			}
		}
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			this.a = 0;
		}
		internal void Press(Card card)
		{
			if(card == this.J)
			{
				this.J.Deselect();
				this.J = null;
				this.DropCard(card);
			}
			else
			{
				if(this.J != null)
				{
					this.J.Deselect();
				}
				if(this.CanDrop(card))
				{
					this.J = card;
				}
			}
			if(this.J != null)
			{
				this.J.Selected = true;
			}
		}
		/// <summary>
		/// Repaints, then waits up to timeout ms while the button is down; true once it is up.
		/// </summary>
		protected bool D(ushort timeout)
		{
			this.Refresh();
			int end = Environment.TickCount + timeout;
			while(this.a == 1 && Environment.TickCount < end)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			return this.a != 1;
		}
		protected int E(CardStack stack)
		{
			return Array.IndexOf(this.r, stack);
		}
		/// <summary>
		/// The strings are hidden in the original resources: this answers "#" and the number.
		/// </summary>
		protected string W(short id)
		{
			return "#" + id;
		}
		/// <summary>
		/// Button 0 is every toolbar button, n the n-th.
		/// </summary>
		protected static void T(byte button, bool enabled)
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
			using(Font font = new Font(FontFamily.GenericSansSerif, (float)10, FontStyle.Bold))
			using(SolidBrush back = new SolidBrush(Card.ColorOf(Card.Palette.Navy)))
			using(Pen frame = new Pen(Card.ColorOf(Card.Palette.Turquoise), (float)3))
			using(global::B.GdiPainter painter = new global::B.GdiPainter(e.Graphics))
			{
				this.PaintStack(this.m, e.Graphics, font, back, frame);
				foreach(CardStack stack in this.r)
				{
					this.PaintStack(stack, e.Graphics, font, back, frame);
				}
				painter.DrawText(this.w, Color.White, font, this.k);
			}
		}
		private void PaintStack(CardStack stack, Graphics graphics, Font font, Brush back, Pen frame)
		{
			for(int index = 0; index < stack.Count; index++)
			{
				Card card = stack[index];
				Rectangle bounds = new Rectangle(stack.PositionOf(index), new Size(this.p - 1, this.q - 1));
				if(card.FaceUp)
				{
					graphics.FillRectangle(Brushes.White, bounds);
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
			if(this.t == global::D.Flow.FlowState.Ready && global::H.ToolbarHost.Toolbar.Buttons.IndexOf(e.Button) == 2)
			{
				if(this.J != null)
				{
					this.J.Deselect();
					this.J = null;
				}
				this.RecordMove();
				this.Invalidate();
			}
		}
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				this.RemoveToolbarImage();
			}
			base.Dispose(disposing);
		}
	}
}
