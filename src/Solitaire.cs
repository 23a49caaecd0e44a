/*
 * Plays a solitaire on 21 card slots. MoveRules lays the slots out and decides where a card may
 * go, ChoicePanel asks how many suits to play with, and GameForm drives the deal, the moves and
 * undo. Each RunStep call does one step: the first shows the ChoicePanel, whose closing rewrites
 * the stock's suits, sets the shared static MoveRules.Mode and resumes stepping to deal. Slots 0
 * to 7 are foundations built in one suit from a king, then ace upward to the queen, and slots 8 to
 * 20 form the tableau. The toolbar button with image index 3 calls Restart, which first rotates
 * the tableau slots and on later presses spreads the highest non-empty slot over the lower ones.
 */
namespace Solitaire
{
	using System;
	using System.Windows.Forms;
	using System.Drawing;

	/// <summary>
	/// Static rules shared with GameForm: slot placement, the rank order for stacking and the
	/// foundation slots each suit may use.
	/// </summary>
	internal class MoveRules 
	{
		internal const int TopValue = 13;
		/// <summary>
		/// Number of slots built and the value of GameForm.SlotTotal; ResetLayout sets it back to
		/// 21 and Restart lowers it to one past the highest non-empty tableau slot.
		/// </summary>
		public static short SlotCount = 21;
		public const short StackSizeA = 4;
		public const short SpecialRank = 12;
		public const short SixStep = 6;
		public const short TwoStep = 2;
		/// <summary>
		/// Number of suits in play, set by GameForm.OnChoiceClosed to 1, 2 or 4; CandidateColumns
		/// gives each suit more foundation slots as it drops.
		/// </summary>
		internal static int Mode = 4;
		public MoveRules()
		{
		}
		/// <summary>
		/// Reports only whether a card is given; slot and coordinates are not read.
		/// </summary>
		internal bool IsPresent(int slot, global::D.Card card, int x, int y)
		{
			return !(card == null);
		}
		/// <summary>
		/// BuildColumns places built column c at offsets[ColumnOrder[c]]: the two foundation
		/// columns built first take the second and third x positions, and the first tableau column
		/// takes the leftmost.
		/// </summary>
		private static int[] ColumnOrder { get {
			return new int[]{1, 2, 0, 3, 4};
		}}
		/// <summary>
		/// True when first is the next rank above second in the same suit, with a king followed by
		/// an ace: second 5 and first 6, or second 13 and first 1. Foundations therefore run K, A,
		/// 2 up to Q.
		/// </summary>
		internal static bool CanStack(global::D.Card first, global::D.Card second)
		{
			if(first.Suit == second.Suit)
			{
				return first.Rank == (second.Rank == MoveRules.TopValue?1:(second.Rank + 1));
			}
			return false;
		}
		/// <summary>
		/// Lists the foundation slots a suit may use, in the order FindTarget tries them. With Mode
		/// 4, suit s gets s-1 and s+3 (suit 2: slots 1 and 5); Mode 2 adds s and s+4, and Mode 1
		/// adds the rest, so suit 1 reaches all of slots 0 to 7.
		/// </summary>
		private static System.Collections.ArrayList CandidateColumns(int suit)
		{
			System.Collections.ArrayList columns = new System.Collections.ArrayList();
			// With two suits, cards are folded into suits 1 and 4; suit 4's four slots 2, 6, 3 and
			// 7 are listed here, since the formula below would reach slot 8.
			if(MoveRules.Mode == 2 && suit == 4)
			{
				for(int column = 2; column < 4; column++)
				{
					columns.Add(column);
					columns.Add(column + 4);
				}
				return columns;
			}
			columns.Add(suit - 1);
			columns.Add(suit + 3);
			if(MoveRules.Mode < 4)
			{
				columns.Add(suit);
				columns.Add(suit + 4);
			}
			if(MoveRules.Mode < 2)
			{
				columns.Add(suit + 1);
				columns.Add(suit + 5);
				columns.Add(suit + 2);
				columns.Add(suit + 6);
			}
			return columns;
		}
		/// <summary>
		/// Creates one stack per slot, column by column and top to bottom, until SlotCount stacks
		/// exist; the stacks array must already hold that many places.
		/// </summary>
		internal static void BuildColumns(ref global::D.CardStack[] stacks, float columnStep, int cardHeight, int cardWidth)
		{
			int count = 0;
			int columnCount = 5;
			// Six x positions; each step adds columnStep except the second, which adds only a card
			// width plus 2, so the two foundation columns sit close together. With cardWidth 71
			// and step 105.75 the truncated positions are 2, 107, 180, 285, 390, 495.
			int[] offsets = new int[columnCount + 1];
			offsets[0] = 2;
			int index;
			for(index = 0; index < columnCount; index++)
			{
				offsets[index + 1] = (int)(offsets[index] + (index == 1?cardWidth + 2:columnStep));
			}
			int[] left = new int[columnCount];
			int cursor = 0;
			foreach(int order in MoveRules.ColumnOrder)
			{
				left[cursor++] = offsets[order];
			}
			// The first two columns get four rows shifted down half a card and the others five.
			// That is 23 places, so with SlotCount 21 the last column holds three: slots 0 to 7
			// are the foundations, 8 to 20 the tableau.
			for(int column = 0; column < columnCount; column++)
			{
				cursor = 6;
				int rows = 4;
				if(column < 2)
				{
					cursor += cardHeight >> 1;
				}
				else
				{
					rows++;
				}
				for(int row = 0; row < rows && count < MoveRules.SlotCount; row++)
				{
					global::D.CardStack stack = new global::D.CardStack();
					stack.Arrange(new Point(left[column], cursor), 1, 0, 0);
					stacks[count++] = stack;
					cursor += cardHeight + 6;
				}
			}
		}
		/// <summary>
		/// An empty stack never accepts here; empty foundations are handled by FindTarget's king
		/// case.
		/// </summary>
		private static bool FitsOnTop(global::D.Card card, global::D.CardStack stack)
		{
			int count = stack.Count;
			return count != 0 && MoveRules.CanStack(card, stack[count - 1]);
		}
		/// <summary>
		/// Picks the foundation slot for a card, changing slot when the given one won't do. Slots
		/// above 7 are refused at once. A king keeps the given slot if it is an empty candidate, or
		/// else takes the first empty candidate; it returns true even when none is empty, leaving
		/// slot unchanged. Any other card needs a candidate whose top it follows in CanStack order,
		/// the given slot first.
		/// </summary>
		internal static bool FindTarget(global::D.Card card, ref int slot, ref global::D.CardStack[] stacks)
		{
			if(slot > 7)
			{
				return false;
			}
			int count = stacks[slot].Count;
			System.Collections.ArrayList candidates = MoveRules.CandidateColumns(card.Suit);
			if(card.Rank == MoveRules.TopValue)
			{
				if(candidates.Contains(slot) && count == 0)
				{
					return true;
				}
				foreach(int candidate in candidates)
				{
					if(stacks[candidate].Count == 0)
					{
						slot = candidate;
						break;
					}
				}
				return true;
			}
			if(candidates.Contains(slot) && MoveRules.FitsOnTop(card, stacks[slot]))
			{
				return true;
			}
			foreach(int candidate in candidates)
			{
				if(MoveRules.FitsOnTop(card, stacks[candidate]))
				{
					slot = candidate;
					return true;
				}
			}
			return false;
		}
	}


	/// <summary>
	/// Dialog control with three check boxes for the suit count. The choice lives in the static
	/// SelectedFlags, so it outlives the panel and GameForm reads it after the panel is disposed.
	/// </summary>
	public class ChoicePanel : Control
	{
		/// <summary>
		/// Builds the icon for a suit number, drawn against the given background.
		/// </summary>
		public delegate Bitmap ImageFactory(int value, Color background);
		private global::B.PictureSlot closeButton;
		private Font captionFont = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Italic);
		/// <summary>
		/// One flag is meant to be set at a time; index 1 starts selected.
		/// </summary>
		public static bool[] SelectedFlags = {false, true, false};
		private Panel optionPanel = new Panel();
		/// <summary>
		/// Hit and draw areas of the three boxes, 35 px apart, in optionPanel coordinates.
		/// </summary>
		private Rectangle[] checkBoxes = {new Rectangle(108, 7, 11, 11), new Rectangle(108, 42, 11, 11), new Rectangle(108, 77, 11, 11)};
		/// <summary>
		/// Suit numbers of the icons beside each box: one, two and four suits, matching the folds
		/// OnChoiceClosed applies.
		/// </summary>
		private int[][] optionIcons = new int[][]{new int[]{1}, new int[]{1, 4}, new int[]{1, 4, 2, 3}};
		public ChoicePanel(ChoicePanel.ImageFactory factory, params string[] captions)
		{
			this.Width = 300;
			this.Height = 150;
			this.BackColor = global::D.Card.ColorOf(global::D.Card.Palette.Navy);
			this.ForeColor = global::D.Card.ColorOf(global::D.Card.Palette.Turquoise);
			this.closeButton = new global::B.PictureSlot();
			Bitmap closeImage;
			using(global::E.ImageLoader loader = new global::E.ImageLoader())
			{
				closeImage = loader.Load(0);
			}
			this.closeButton.Picture = closeImage;
			this.closeButton.Size = closeImage.Size;
			// 42 px in from the bottom right corner: (258, 108) for the 300 by 150 panel.
			this.closeButton.Location = new Point(this.Width - 42, this.Height - 42);
			this.closeButton.Click += new EventHandler(this.OnCloseClick);
			this.ParentChanged += new EventHandler(this.CenterInParent);
			this.Paint += new PaintEventHandler(this.OnBackgroundPaint);
			this.Controls.Add(this.closeButton);
			this.optionPanel.Location = new Point(12, 25);
			this.optionPanel.Size = new Size(276, 100);
			int captionY = 3;
			int row = 0;
			// Each row's icons run right to left from 25 px left of its box, 20 px apart, so row
			// 2's four icons sit at x 83, 63, 43 and 23; captions sit at x 125 and y 3, 38 and 73.
			while(row < 3)
			{
				int offset = 0;
				int index = 0;
				while(index < this.optionIcons[row].Length)
				{
					PictureBox icon = new PictureBox();
					icon.Size = new Size(18, 20);
					icon.Location = new Point(this.checkBoxes[row].Location.X - 25 - offset, this.checkBoxes[row].Location.Y - 2);
					icon.Image = factory(this.optionIcons[row][index], this.BackColor);
					this.optionPanel.Controls.Add(icon);
					index++;
					offset += 20;
				}
				Label caption = new Label();
				caption.Text = captions[row];
				caption.Location = new Point(125, captionY);
				caption.ForeColor = global::D.Card.ColorOf(global::D.Card.Palette.Turquoise);
				caption.Size = new Size((this.Width >> 1) - 11, this.captionFont.Height);
				caption.TextAlign = ContentAlignment.TopLeft;
				caption.Font = this.captionFont;
				this.optionPanel.Controls.Add(caption);
				row++;
				captionY += 35;
			}
			this.optionPanel.Paint += new PaintEventHandler(this.OnOptionPaint);
			this.optionPanel.MouseDown += new MouseEventHandler(this.OnOptionMouseDown);
			this.Controls.Add(this.optionPanel);
		}
		private void OnBackgroundPaint(object sender, PaintEventArgs e)
		{
			using(global::B.GdiPainter painter = new global::B.GdiPainter(e.Graphics))
			{
				painter.DrawFrame(new Rectangle(0, 0, this.Width - 1, this.Height - 1), global::D.Card.ColorOf(global::D.Card.Palette.DarkGreen), this.BackColor, true);
			}
		}
		/// <summary>
		/// Clicking an unselected box sets it and clears the previously selected one, so one flag
		/// stays set; a click on the selected box or outside the boxes changes nothing.
		/// </summary>
		private void OnOptionMouseDown(object sender, MouseEventArgs e)
		{
			Point location = e.Location;
			int selected = ChoicePanel.GetSelectedIndex();
			for(int index = 0; index < 3; index++)
			{
				if(this.checkBoxes[index].Contains(location) && !ChoicePanel.SelectedFlags[index])
				{
					ChoicePanel.SelectedFlags[index] = true;
					ChoicePanel.SelectedFlags[selected] = false;
					// Repaints only the strip holding the check marks, which OnOptionPaint draws 2
					// px right of and 6 px above each box: x 110, y 1, 16 wide, 87 tall.
					this.optionPanel.Invalidate(new Rectangle(this.checkBoxes[0].X + 2, this.checkBoxes[0].Y - 6, 16, this.checkBoxes[2].Y + 10));
					return;
				}
			}
		}
		private void CenterInParent(object sender, EventArgs e)
		{
			if(this.Parent != null)
			{
				// Shift binds looser than minus, so x = (496 - 300) >> 1 = 98, centered on a fixed
				// 496 px width, while y is centered in the parent and then raised 30 px.
				this.Location = new Point(496 - this.Width >> 1, (this.Parent.Height - this.Height >> 1) - 30);
			}
		}
		private void OnCloseClick(object sender, EventArgs e)
		{
			// Disposing raises Disposed, which GameForm handles to apply the choice.
			this.Dispose();
		}
		private void OnOptionPaint(object sender, PaintEventArgs e)
		{
			using(global::B.GdiPainter painter = new global::B.GdiPainter(e.Graphics))
			{
				for(int index = 0; index < 3; index++)
				{
					painter.DrawFrame(this.checkBoxes[index], global::D.Card.ColorOf(global::D.Card.Palette.DarkGreen), global::D.Card.ColorOf(global::D.Card.Palette.Charcoal), false);
					if(ChoicePanel.SelectedFlags[index])
					{
						e.Graphics.DrawIcon(global::D.ImageResources.CheckMark, this.checkBoxes[index].X + 2, this.checkBoxes[index].Y - 6);
					}
				}
			}
		}
		/// <summary>
		/// Index of the first set flag, or 3 when none is set.
		/// </summary>
		public static int GetSelectedIndex()
		{
			int index = 0;
			foreach(bool selected in ChoicePanel.SelectedFlags)
			{
				if(selected)
				{
					break;
				}
				index++;
			}
			return index;
		}
	}


	public class GameForm : global::D.GameBase
	{
		/// <summary>
		/// Passed to WaitForRelease between the cards of a multi-card move.
		/// </summary>
		public const ushort ReleaseTimeout = 360;
		private Rectangle[] slotBounds;
		/// <summary>
		/// Next slot RunStep deals to; the tableau starts at slot 8.
		/// </summary>
		private int currentSlot = 8;
		/// <summary>
		/// Stays true after the deal until the first Restart, which then rotates instead of
		/// spreading.
		/// </summary>
		private bool dealing = true;
		private bool choicePending = true;
		private ControlEventHandler controlRemovedHandler;
		private Rectangle centerGap;
		private bool rotating;
		/// <summary>
		/// Foundations whose queen has landed; reaching 8 wins.
		/// </summary>
		private int completedPiles;
		public GameForm(global::D.GameSettings[] settings, int level, System.Reflection.Module module):base(settings, level, module)
		{
		}
		protected override void BeginPhase()
		{
			// Stepping makes the first RunStep show the suit choice.
			this.flowState = global::D.Flow.FlowState.Stepping;
		}
		protected override void RunStep()
		{
			// This step only shows the choice panel and waits; OnChoiceClosed resumes stepping.
			if(this.choicePending)
			{
				this.choicePending = false;
				this.flowState = global::D.Flow.FlowState.AwaitingChoice;
				ChoicePanel.ImageFactory factory = new ChoicePanel.ImageFactory(global::D.Flow.CardFactory.SuitImage);
				string[] captions = new string[3];
				captions[0] = this.GetString(1);
				captions[1] = this.GetString(2);
				captions[2] = this.GetString(3);
				ChoicePanel panel = new ChoicePanel(factory, captions);
				panel.Disposed += new EventHandler(this.OnChoiceClosed);
				this.controlRemovedHandler = new ControlEventHandler(this.OnControlRemoved);
				// Kept in a field so OnChoiceClosed can unsubscribe the same handler.
				this.ControlRemoved += this.controlRemovedHandler;
				this.Controls.Add(panel);
				return;
			}
			if(this.dealing)
			{
				int remaining = this.stock.Count;
				if(remaining-- != 0)
				{
					// Slot s holds at most s - 6 cards, so slot 8 takes 2 and slot 20 takes 14,
					// 104 in all. Lower slots fill first, so skipping full slots upward always
					// reaches one with room.
					while(this.slots[this.currentSlot].Count == this.currentSlot - 6)
					{
						this.currentSlot++;
					}
					// remaining is now the index of the stock's top card. One card goes out per
					// call, round robin over slots 8 to 20; after slot 20 the next pass starts
					// again at 8.
					this.slots[this.currentSlot++].TakeFrom(ref this.stock, remaining, true);
					if(this.currentSlot == this.SlotTotal)
					{
						this.currentSlot = 8;
						return;
					}
				}
				else
				{
					// Stock empty: the deal is over, while dealing stays true for the first
					// Restart.
					this.flowState = global::D.Flow.FlowState.DealFinished;
					return;
				}
			}
			else if(this.rotating)
			{
				// Each step moves the bottom card of one slot holding two or more cards to its
				// top. Reaching 21, also when no later slot holds two cards, ends the rotation.
				for(int slot = this.currentSlot; slot < 21; slot++, this.currentSlot = slot)
				{
					if(this.slots[slot].Count > 1)
					{
						global::D.Card first = this.slots[slot][0];
						int last = this.slots[slot].Count - 1;
						for(int index = 0; index < last; index++)
						{
							this.slots[slot][index] = this.slots[slot][index + 1];
						}
						this.slots[slot].RemoveAt(last);
						this.slots[slot].Push(first);
						this.currentSlot = slot;
						this.currentSlot++;
						break;
					}
				}
				if(this.currentSlot == 21)
				{
					this.rotating = false;
					global::D.GameBase.EnableButton(0, true);
					this.flowState = global::D.Flow.FlowState.Ready;
					return;
				}
			}
			else
			{
				// Spread after a later Restart: SlotTotal - 1 is the highest non-empty tableau
				// slot, and its top cards go one each to slots 8, 9 and on until it is empty or
				// the next target is the source itself. With slot 14 holding 3 cards, slots 8, 9
				// and 10 each get one.
				global::D.CardStack source = this.slots[this.SlotTotal - 1];
				int remaining = source.Count;
				if(remaining-- != 0 && this.currentSlot != this.SlotTotal - 1)
				{
					this.slots[this.currentSlot++].TakeFrom(ref source, remaining, true);
					return;
				}
				global::D.GameBase.EnableButton(0, true);
				this.flowState = global::D.Flow.FlowState.Ready;
			}
		}
		private void OnChoiceClosed(object sender, EventArgs e)
		{
			try
			{
				this.ControlRemoved -= this.controlRemovedHandler;
				int choice = ChoicePanel.GetSelectedIndex();
				// Choice 0 makes every card suit 1. Choice 1 folds suit 2 into 1 and suit 3 into
				// 4. Mode must match, since CandidateColumns reads it; choice 2 keeps four suits.
				MoveRules.Mode = 4;
				switch(choice)
				{
				case 0:
					foreach(global::D.Card card in this.stock)
					{
						if(card.Suit != 1)
						{
							card.CopyFrom(new global::D.Card(1, card.Rank));
						}
					}
					MoveRules.Mode = 1;
					break;
				case 1:
					foreach(global::D.Card card in this.stock)
					{
						switch(card.Suit)
						{
						case 2:
							card.CopyFrom(new global::D.Card(1, card.Rank));
							break;
						case 3:
							card.CopyFrom(new global::D.Card(4, card.Rank));
							break;
						}
					}
					MoveRules.Mode = 2;
					break;
				}
			}
			catch
			{
				// Any exception while converting leaves four-suit rules in place.
				MoveRules.Mode = 4;
			}
			// Stepping resumes whatever the choice, so the next RunStep starts the deal.
			this.flowState = global::D.Flow.FlowState.Stepping;
			this.StartTimer();
		}
		protected override void ResetLayout()
		{
			// Restores the full 21 slots that Restart may have narrowed, before slotBounds is
			// sized from it.
			MoveRules.SlotCount = 21;
			base.ResetLayout();
			this.slotBounds = new Rectangle[MoveRules.SlotCount];
			this.table.h = 0;
			// The width left after five cards is split over four gaps, plus a card width. With
			// cardWidth = 71 this is (494 - 355) / 4 + 71 = 105.75.
			MoveRules.BuildColumns(ref this.slots, (float)(494 - 5 * this.cardWidth) / 4 + this.cardWidth, this.cardHeight, this.cardWidth);
			// << binds looser than +, so y = (cardHeight + 6) * 4 + 6, just below four rows.
			Point deckOrigin = new Point(496 - this.cardWidth - 2, (this.cardHeight + 6 << 2) + 6);
			// Arrange still receives the earlier settings.Ranks, which becomes TopValue only on
			// the next line.
			this.stock.Arrange(deckOrigin, this.settings.Ranks, -2, 2);
			this.settings.Ranks = MoveRules.TopValue;
			this.table.BaseRank = MoveRules.TopValue;
		}
		/// <summary>
		/// Draws the table under the cards: a black band split by a 10 px gap in the background
		/// color, then an empty-slot image at every slot's first-card position, with EmptyText on
		/// the eight foundations. Exceptions while painting are caught and dropped.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			try
			{
				Graphics graphics = e.Graphics;
				using(SolidBrush background = new SolidBrush(this.BackColor), band = new SolidBrush(global::D.Card.ColorOf(global::D.Card.Palette.Black)))
				{
					graphics.FillRectangle(background, this.ClientRectangle);
					graphics.FillRectangle(band, this.table.Band);
					graphics.FillRectangle(background, this.centerGap);
				}
				Rectangle cell = new Rectangle(0, 0, this.cardWidth, this.cardHeight);
				using(Font font = new Font(this.Font.FontFamily, 28, FontStyle.Bold))
				using(global::B.GdiPainter painter = new global::B.GdiPainter(graphics))
				{
					for(int slot = 0; slot < 21; slot++)
					{
						Point origin = this.slots[slot].PositionOf(0);
						cell.Location = origin;
						graphics.DrawImage(this.table.EmptySlot, origin.X, origin.Y);
						if(slot < 8)
						{
							painter.DrawText(this.table.EmptyText, global::D.Card.ColorOf(global::D.Card.Palette.Taupe), font, cell);
						}
					}
				}
			}
			catch
			{
			}
		}
		protected override void OnParentChanged(EventArgs e)
		{
			base.OnParentChanged(e);
			// Runs once, for the first parent: LeftColumn and RightColumn are emptied below.
			if(this.table.LeftColumn.IsEmpty)
			{
				return;
			}
			// The band first spans the space between the two columns, then moves left by cardWidth
			// - 4 and is sized to twice that plus 2; with cardWidth 71 it moves 67 px and is 136
			// wide, and centerGap starts at its X + 63.
			this.table.Band = new Rectangle(this.table.LeftColumn.Right, this.table.LeftColumn.Y, this.table.RightColumn.X - this.table.LeftColumn.Right, this.table.LeftColumn.Height);
			this.table.LeftColumn = Rectangle.Empty;
			this.table.RightColumn = Rectangle.Empty;
			this.table.Band.X -= this.cardWidth - 4;
			this.table.Band.Width = (this.cardWidth - 4 << 1) + 2;
			this.centerGap = new Rectangle(this.table.Band.Width / 2 + this.table.Band.X - 5, this.table.Band.Y, 10, this.table.Band.Height);
			global::H.ToolbarHost.Toolbar.Buttons[0].ImageIndex = 3;
			ImageList images = global::H.ToolbarHost.Toolbar.ImageList;
			// Appends a copy of image 0 to the toolbar's images; RemoveToolbarImage takes the last
			// image off again.
			images.Images.Add(images.Images[0]);
			global::H.ToolbarHost.Toolbar.ImageList = images;
			global::H.ToolbarHost.Toolbar.Buttons[0].ImageIndex = 3;
			// RemoveToolbarImage unsubscribes with a new delegate for the same method and
			// instance, which removes this one, as delegates compare by target and method.
			global::H.ToolbarHost.Toolbar.ButtonClick += new ToolBarButtonClickEventHandler(this.OnToolbarButtonClick);
			this.statusBounds.Location = new Point(0, this.Height - 4 - (this.cardHeight >> 1));
		}
		protected override void RemoveToolbarImage()
		{
			ImageList images = global::H.ToolbarHost.Toolbar.ImageList;
			images.Images.RemoveAt(images.Images.Count - 1);
			global::H.ToolbarHost.Toolbar.ImageList = images;
			global::H.ToolbarHost.Toolbar.ButtonClick -= new ToolBarButtonClickEventHandler(this.OnToolbarButtonClick);
			base.RemoveToolbarImage();
		}
		private void OnToolbarButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			// Only a Ready game restarts; clicks during a step or the choice are ignored.
			if(this.flowState == global::D.Flow.FlowState.Ready && (e.Button.ImageIndex == 3))
			{
				this.flowState = global::D.Flow.FlowState.AwaitingChoice;
				this.Restart();
			}
		}
		protected override void UpdateSlotBounds()
		{
			// Each hit area is one card at the slot's first-card position, so HandlePress only
			// sees presses there.
			for(int index = 0; index < this.slotBounds.Length; index++)
			{
				Point origin = this.slots[index].PositionOf(0);
				this.slotBounds[index] = new Rectangle(origin.X, origin.Y, this.cardWidth, this.cardHeight);
			}
			global::D.GameBase.EnableButton(0, true);
			this.flowState = global::D.Flow.FlowState.Ready;
		}
		/// <summary>
		/// Moves one card of a run and records it for undo. started is false for the first card and
		/// set true here, so the result is false only when WaitForRelease ends the run. If the
		/// target's top card is marked, as on a finished foundation, nothing moves.
		/// </summary>
		private bool TryMove(global::D.Card card, global::D.CardStack source, global::D.CardStack target, int sourceSlot, int targetSlot, ref bool started)
		{
			int count = target.Count;
			// After the first card of a run, a true result from WaitForRelease with the release
			// timeout ends the run.
			if(started && this.WaitForRelease(GameForm.ReleaseTimeout))
			{
				return false;
			}
			started = true;
			if(count-- == 0 || !target[count].Marked)
			{
				source.Remove(card);
				target.Push(card);
				// The queen is the last card of a pile on a foundation.
				if(card.Rank != MoveRules.SpecialRank || targetSlot > 7)
				{
					// Source before target, as UndoMove reads them.
					this.moves.Add(sourceSlot);
					this.moves.Add(targetSlot);
					global::D.GameBase.EnableButton(3, true);
				}
				else
				{
					// A queen on a foundation completes its pile; marking it refuses later moves
					// onto it, and UndoMove reads the mark.
					this.completedPiles++;
					if(this.completedPiles == 8)
					{
						global::D.GameBase.EnableButton(1, false);
						this.won = true;
						this.message = this.GetString(5);
						this.flowState = global::D.Flow.FlowState.Won;
						// A won game keeps no undo history.
						this.moves.Clear();
						global::D.GameBase.EnableButton(3, false);
					}
					else
					{
						this.moves.Add(sourceSlot);
						this.moves.Add(targetSlot);
						global::D.GameBase.EnableButton(3, true);
					}
					card.Marked = true;
				}
				// Lets the form repaint between the cards of a run.
				Application.DoEvents();
			}
			return started;
		}
		private void OnControlRemoved(object sender, ControlEventArgs e)
		{
			// Shows the toolbar and every button when the choice panel is the only control left.
			if(this.Controls.Count == 1 && this.Controls[0].GetType().Equals(typeof(ChoicePanel)))
			{
				global::H.ToolbarHost.Toolbar.Visible = true;
				foreach(ToolBarButton button in global::H.ToolbarHost.Toolbar.Buttons)
				{
					button.Visible = true;
				}
			}
		}
		/// <summary>
		/// With visible, every button is shown and, with disable, enabled ones are turned off;
		/// without it, buttons 3 down to 0 are hidden. The toolbar itself follows visible.
		/// </summary>
		private void SetToolbarState(bool visible, bool disable)
		{
			ToolBar.ToolBarButtonCollection buttons = global::H.ToolbarHost.Toolbar.Buttons;
			if(visible)
			{
				foreach(ToolBarButton button in buttons)
				{
					if(disable && button.Enabled)
					{
						button.Enabled = false;
					}
					if(!button.Visible)
					{
						button.Visible = true;
					}
				}
			}
			else
			{
				for(int index = 3; index >= 0; index--)
				{
					buttons[index].Visible = false;
				}
			}
			global::H.ToolbarHost.Toolbar.Visible = visible;
		}
		protected override void UndoMove()
		{
			int count = this.moves.Count;
			global::D.CardStack stack = null;
			// Starting at SlotTotal keeps the mark handling below from running when no slot was
			// read.
			int slot = this.SlotTotal;
			try
			{
				// Pairs in moves are (source, target), so after two decrements count indexes the
				// source slot of the latest pair. Nothing is read when moves is empty or the game
				// is won.
				if(count-- != 0 && !this.won)
				{
					count--;
					slot = (int)this.moves[count];
					stack = this.slots[slot];
				}
			}
			catch
			{
			}
			base.UndoMove();
			try
			{
				// After base.UndoMove, if that slot is a foundation whose top is unmarked, the
				// top is counted and marked. If it is a tableau slot whose top is marked, it is
				// uncounted and unmarked.
				if(stack != null && slot < this.SlotTotal)
				{
					global::D.Card top = stack[stack.Count - 1];
					if(slot < 8 && !top.Marked)
					{
						this.completedPiles++;
						top.Marked = true;
					}
					else if(slot > 7 && top.Marked)
					{
						this.completedPiles--;
						top.Marked = false;
					}
				}
			}
			catch
			{
			}
		}
		internal void Restart()
		{
			this.moves.Clear();
			if(this.selectedCard != null)
			{
				this.selectedCard.Deselect();
				this.selectedCard = null;
			}
			pressed = 0;
			this.SetToolbarState(true, true);
			// The first Restart after the deal rotates the tableau, one slot per step from slot 8.
			if(this.dealing)
			{
				this.dealing = false;
				this.rotating = true;
				this.currentSlot = 8;
				this.flowState = global::D.Flow.FlowState.Stepping;
				this.StartTimer();
				return;
			}
			// Stops above slot 8, and SlotTotal then ends at the highest slot still holding cards;
			// with none, there is nothing to spread and the game is Ready again.
			for(short slot = 20; slot > 8; slot--)
			{
				if(this.slots[slot].Count > 0)
				{
					this.currentSlot = 8;
					MoveRules.SlotCount = (short)(slot + 1);
					this.flowState = global::D.Flow.FlowState.Stepping;
					this.StartTimer();
					return;
				}
			}
			global::D.GameBase.EnableButton(0, true);
			this.flowState = global::D.Flow.FlowState.Ready;
		}
		/// <summary>
		/// Finds the slot whose hit area holds the press. A non-empty slot passes the press to its
		/// stack with its top index. An empty slot completes a selection only for a king going from
		/// the tableau to a foundation; anything else just drops the selection.
		/// </summary>
		protected override void HandlePress(int x, int y)
		{
			foreach(Rectangle bounds in this.slotBounds)
			{
				if(bounds.Contains(x, y))
				{
					int slot = Array.IndexOf(this.slotBounds, bounds, 0, this.slotBounds.Length);
					global::D.CardStack target = this.slots[slot];
					int top = target.Count;
					if(top-- == 0)
					{
						if(this.selectedCard != null)
						{
							this.selectedCard.Deselect();
							global::D.CardStack source = this.selectedCard.Stack;
							int sourceSlot = this.SlotIndex(source);
							if(sourceSlot <= 7 || slot >= 8)
							{
								this.selectedCard = null;
								break;
							}
							if(this.selectedCard.Rank == MoveRules.TopValue)
							{
								// The king may be redirected to the first empty foundation its
								// suit may use.
								MoveRules.FindTarget(this.selectedCard, ref slot, ref this.slots);
								target = this.slots[slot];
							}
							else
							{
								this.selectedCard = null;
								break;
							}
							// Taken before the king leaves, so the first decrement below reads the
							// source's new top. With 5 cards, top is 4; after the move indexes 3,
							// 2, 1 and 0 are read.
							top = source.Count - 1;
							bool started = false;
							if(this.TryMove(this.selectedCard, source, target, sourceSlot, slot, ref started))
							{
								global::D.Card previous = this.selectedCard;
								while(top-- != 0)
								{
									global::D.Card card = source[top];
									// Cards keep following while each is the next rank above the
									// one moved before it in the same suit, so a run K, A, 2 goes
									// up together.
									if(!MoveRules.CanStack(card, previous) || !this.TryMove(card, source, target, sourceSlot, slot, ref started))
									{
										break;
									}
									previous = card;
								}
							}
							this.selectedCard = null;
						}
					}
					else
					{
						target.PressAt(x, y, top);
					}
					break;
				}
			}
		}
		/// <summary>
		/// card is the card dropped onto, and its stack is the target. Without a selection,
		/// foundations refuse and other slots accept; a selection whose move is neither tableau to
		/// foundation nor tableau to tableau also ends in true.
		/// </summary>
		protected override bool CanDrop(global::D.Card card)
		{
			global::D.CardStack target = card.Stack;
			int targetSlot = this.SlotIndex(target);
			if(this.selectedCard != null)
			{
				global::D.CardStack source = this.selectedCard.Stack;
				int sourceSlot = this.SlotIndex(source);
				bool toFoundation = targetSlot < 8 && sourceSlot > 7;
				// Walks the source from the selected card downward. Returns false once any card
				// moved, true when a tableau move moved none; a foundation that takes none clears
				// the selection and returns false.
				if(toFoundation || sourceSlot > 7 && targetSlot > 7)
				{
					global::D.Card below = card;
					int index = source.Count - 1;
					bool started = false;
					global::D.Card moving = this.selectedCard;
					// To a foundation topped by a 5, a 6 of that suit passes; on the tableau, a 6
					// below accepts a moving 5 of its suit.
					while(toFoundation && MoveRules.CanStack(moving, below) || !toFoundation && MoveRules.CanStack(below, moving))
					{
						if(!this.TryMove(moving, source, target, sourceSlot, targetSlot, ref started))
						{
							return false;
						}
						if(index-- == 0)
						{
							break;
						}
						below = moving;
						moving = source[index];
					}
					if(!started)
					{
						if(toFoundation)
						{
							this.selectedCard = null;
							return false;
						}
					}
					this.selectedCard = null;
					return !started;
				}
			}
			else if(targetSlot < 8)
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Sends a card toward its suit's foundation: slot suit - 1, or suit + 3 with SecondColumn,
		/// then whatever FindTarget picks. An empty target starts only with a king; after that
		/// cards move from the source while each follows the target's top in CanStack order.
		/// </summary>
		protected override void DropCard(global::D.Card card)
		{
			int slot = card.Suit - 1;
			// table.SecondColumn picks the second foundation column, four slots on, before
			// FindTarget checks it.
			if(this.table.SecondColumn)
			{
				slot += 4;
			}
			MoveRules.FindTarget(card, ref slot, ref this.slots);
			global::D.CardStack target = this.slots[slot];
			global::D.CardStack source = card.Stack;
			int index = source.Count - 1;
			bool started = false;
			int sourceSlot = this.SlotIndex(source);
			bool emptyStart = target.Count == 0 && card.Rank == MoveRules.TopValue;
			global::D.Card moving = card;
			while(emptyStart || target.Count != 0 && MoveRules.CanStack(moving, target[target.Count - 1]))
			{
				emptyStart = false;
				if(!this.TryMove(moving, source, target, sourceSlot, slot, ref started))
				{
					break;
				}
				if(index-- == 0)
				{
					break;
				}
				moving = source[index];
			}
			// Cleared after every drop, so it applies to one drop only.
			this.table.SecondColumn = false;
		}
		protected override System.Collections.ArrayList Snapshot { get {
			System.Collections.ArrayList state = base.Snapshot;
			((System.Collections.ArrayList)state[0])[0] = 104;
			return state;
		}}
		protected override int SlotTotal { get {
			// Reads the shared SlotCount, so Restart's narrowing changes where RunStep deals and
			// spreads.
			return MoveRules.SlotCount;
		}}
	}
}
