/*
 * Drives the real host window through reflection: protected handlers such as OnMouseDown, OnClick
 * and OnButtonClick are invoked directly, private fields of GameBase, GameForm and ChoicePanel are
 * read or set, and Pump spins the message loop until flowState reaches a wanted value. Each test
 * builds a new host after setting MoveRules.Mode to 4. Mode and the toolbar are static and shared,
 * which the assembly's disabled test parallelization keeps from clashing.
 */
namespace Solitaire.Tests
{
	using System;
	using System.Drawing;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;
	using Xunit;

	/// <summary>
	/// Each test starts the real main window and plays through the game's own mouse, panel and
	/// toolbar paths.
	/// </summary>
	public class GameTests : IDisposable
	{
		private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
		private global::H.ToolbarHost host;
		private GameForm game;
		public GameTests()
		{
			MoveRules.Mode = 4;
			this.host = new global::H.ToolbarHost();
			this.host.Show();
			this.game = this.host.Controls.OfType<GameForm>().Single();
			// A new host first waits on the suit-count choice panel.
			this.Pump(global::D.Flow.FlowState.AwaitingChoice);
		}
		public void Dispose()
		{
			this.host.Close();
			this.host.Dispose();
		}
		private object Get(string name)
		{
			return typeof(global::D.GameBase).GetField(name, GameTests.Hidden).GetValue(this.game);
		}
		private global::D.CardStack[] Slots { get {
			return (global::D.CardStack[])this.Get("slots");
		}}
		private global::D.CardStack Stock { get {
			return (global::D.CardStack)this.Get("stock");
		}}
		private static void Call(Type type, object target, string name, object argument)
		{
			type.GetMethod(name, GameTests.Hidden).Invoke(target, new object[]{argument});
		}
		private void Pump(global::D.Flow.FlowState state)
		{
			// Polls every 5 ms with DoEvents so timer ticks advance the game, and fails after 20
			// seconds, naming the state it is stuck in.
			DateTime end = DateTime.Now.AddSeconds(20);
			while(!state.Equals(this.Get("flowState")))
			{
				Assert.True(DateTime.Now < end, "still " + this.Get("flowState"));
				Application.DoEvents();
				System.Threading.Thread.Sleep(5);
			}
		}
		private void Choose(int option)
		{
			ChoicePanel panel = (ChoicePanel)this.game.Controls[0];
			// Clicks 2 pixels inside the chosen option's box on the inner option panel, whose own
			// mouse handler tests that spot.
			Rectangle box = ((Rectangle[])typeof(ChoicePanel).GetField("checkBoxes", GameTests.Hidden).GetValue(panel))[option];
			object options = typeof(ChoicePanel).GetField("optionPanel", GameTests.Hidden).GetValue(panel);
			GameTests.Call(typeof(Control), options, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, box.X + 2, box.Y + 2, 0));
		}
		private void CloseChoice(int option)
		{
			this.Choose(option);
			object button = typeof(ChoicePanel).GetField("closeButton", GameTests.Hidden).GetValue(this.game.Controls[0]);
			GameTests.Call(typeof(Control), button, "OnClick", EventArgs.Empty);
		}
		/// <summary>
		/// Deals four suits, then empties every slot for a known layout.
		/// </summary>
		private void DealAndClear()
		{
			// Option 2 is the four-suit deal, 26 spades and 26 hearts in the theory below.
			this.CloseChoice(2);
			this.Pump(global::D.Flow.FlowState.Ready);
			foreach(global::D.CardStack stack in this.Slots)
			{
				stack.Clear();
			}
		}
		private global::D.Card Lay(int slot, int suit, int rank)
		{
			global::D.Card card = new global::D.Card(suit, rank);
			card.FaceUp = true;
			this.Slots[slot].Push(card);
			return card;
		}
		/// <summary>
		/// A king, then ace to jack of suit 1: twelve cards, so a queen laid next lands at index
		/// 12.
		/// </summary>
		private void LayPileToJack(int slot)
		{
			this.Lay(slot, 1, 13);
			for(int rank = 1; rank < 12; rank++)
			{
				this.Lay(slot, 1, rank);
			}
		}
		private void Press(int slot)
		{
			// Presses 5 pixels inside the bottom card's spot; PressAt hits the topmost card
			// covering it. The release is sent only after the press handler returns, so a
			// WaitForRelease inside it sees the button still down.
			Point at = this.Slots[slot].PositionOf(0);
			MouseEventArgs press = new MouseEventArgs(MouseButtons.Left, 1, at.X + 5, at.Y + 5, 0);
			GameTests.Call(typeof(Control), this.game, "OnMouseDown", press);
			GameTests.Call(typeof(Control), this.game, "OnMouseUp", press);
		}
		private void Click(int button)
		{
			ToolBar toolbar = global::H.ToolbarHost.Toolbar;
			// Toolbar indices: 0 Deal, 1 separator, 2 Undo.
			GameTests.Call(typeof(ToolBar), toolbar, "OnButtonClick", new ToolBarButtonClickEventArgs(toolbar.Buttons[button]));
		}
		[Fact]
		public void StartShowsToolbarGameAndSuitCountPanel()
		{
			Assert.True(this.host.Controls.Contains(global::H.ToolbarHost.Toolbar));
			Assert.IsType<ChoicePanel>(this.game.Controls[0]);
			Assert.Equal(104, this.Stock.Count);
			// Taken off and put back first, the game adds its toolbar image once.
			this.host.Controls.Remove(this.game);
			this.host.Controls.Add(this.game);
			this.host.Controls.SetChildIndex(this.game, 0);
			Assert.Equal(4, global::H.ToolbarHost.Toolbar.ImageList.Images.Count);
		}
		[Theory]
		[InlineData(0, 2, 1, 104, 0)]
		[InlineData(1, 1, 2, 52, 52)]
		[InlineData(2, 1, 4, 26, 26)]
		public void SuitCountFoldsSuitsAndSetsTheMode(int option, int earlierMode, int mode, int spades, int hearts)
		{
			// The earlier mode differs from the expected one, so the choice itself must set it.
			MoveRules.Mode = earlierMode;
			this.CloseChoice(option);
			Assert.Equal(mode, MoveRules.Mode);
			Assert.Equal(spades, this.Stock.Count(card => card.Suit == 1));
			Assert.Equal(hearts, this.Stock.Count(card => card.Suit == 4));
		}
		[Fact]
		public void DealPutsNMinusSixCardsOnSlotN()
		{
			this.CloseChoice(2);
			this.Pump(global::D.Flow.FlowState.Ready);
			Assert.Empty(this.Stock);
			for(int slot = 0; slot < 21; slot++)
			{
				// Slots 0 to 7 start empty; slot n from 8 to 20 holds n - 6 cards, 2 to 14,
				// summing to 104, the whole stock.
				Assert.Equal(slot < 8?0:slot - 6, this.Slots[slot].Count);
			}
		}
		[Fact]
		public void TableauMoveCarriesTheHeldRunRecordsThePairsAndEnablesUndo()
		{
			this.DealAndClear();
			global::D.Card four = this.Lay(8, 2, 4);
			global::D.Card five = this.Lay(8, 2, 5);
			this.Lay(9, 2, 6);
			// Disabled first so the assertion shows the move enabled it.
			global::H.ToolbarHost.Toolbar.Buttons[2].Enabled = false;
			this.Press(8);
			this.Press(9);
			// The button is still down while the press is handled, so the four follows the five.
			Assert.Same(five, this.Slots[9][1]);
			Assert.Same(four, this.Slots[9][2]);
			// Two cards moved from 8 to 9 record one pair each.
			Assert.Equal(new object[]{8, 9, 8, 9}, ((System.Collections.ArrayList)this.Get("moves")).ToArray());
			Assert.True(global::H.ToolbarHost.Toolbar.Buttons[2].Enabled);
			// A queen laid on a king between tableau slots completes no pile.
			this.Lay(10, 3, 13);
			global::D.Card queen = this.Lay(11, 3, 12);
			this.Press(11);
			this.Press(10);
			Assert.Same(queen, this.Slots[10][1]);
			Assert.False(queen.Marked);
			Assert.Equal(0, typeof(GameForm).GetField("completedPiles", GameTests.Hidden).GetValue(this.game));
		}
		[Fact]
		public void KingStartsAFoundationAndTakesTheAce()
		{
			this.DealAndClear();
			global::D.Card king = this.Lay(9, 1, 13);
			global::D.Card ace = this.Lay(8, 1, 1);
			// An empty foundation slot takes the king, then the same suit's ace goes on it.
			this.Press(9);
			this.Press(0);
			Assert.Same(king, this.Slots[0][0]);
			this.Press(8);
			this.Press(0);
			Assert.Same(ace, this.Slots[0][1]);
		}
		[Fact]
		public void SecondPressSendsTheCardToItsFoundation()
		{
			this.DealAndClear();
			this.Lay(0, 1, 13);
			global::D.Card ace = this.Lay(8, 1, 1);
			this.Press(8);
			// Pressing the selected card again sends it to a foundation without choosing a target.
			this.Press(8);
			Assert.Same(ace, this.Slots[0][1]);
			// The second-column flag prefers the suit's slot four on.
			this.Lay(4, 1, 13);
			ace = this.Lay(8, 1, 1);
			((global::D.Table)this.Get("table")).SecondColumn = true;
			this.Press(8);
			this.Press(8);
			Assert.Same(ace, this.Slots[4][1]);
		}
		[Fact]
		public void QueenCompletesAPileAndUndoUnmarksIt()
		{
			this.DealAndClear();
			this.LayPileToJack(0);
			global::D.Card queen = this.Lay(8, 1, 12);
			this.Press(8);
			this.Press(0);
			Assert.True(queen.Marked);
			Assert.Same(queen, this.Slots[0][12]);
			// Undo pops the single recorded pair, returning the queen to slot 8; with moves empty,
			// Undo is disabled.
			this.Click(2);
			Assert.Same(queen, this.Slots[8][0]);
			Assert.False(queen.Marked);
			Assert.False(global::H.ToolbarHost.Toolbar.Buttons[2].Enabled);
		}
		[Fact]
		public void DealButtonRotatesThenSpreadsTheLastSlot()
		{
			this.CloseChoice(2);
			this.Pump(global::D.Flow.FlowState.Ready);
			global::D.Card[] bottoms = this.Slots.Skip(8).Select(stack => stack[0]).ToArray();
			this.Click(0);
			this.Pump(global::D.Flow.FlowState.Ready);
			for(int slot = 8; slot < 21; slot++)
			{
				Assert.Same(bottoms[slot - 8], this.Slots[slot].Last());
			}
			// After one rotation, the second Deal press leaves slot 8 with 3 cards, slot 19 with
			// 14 and slot 20 with 2.
			this.Click(0);
			this.Pump(global::D.Flow.FlowState.Ready);
			Assert.Equal(3, this.Slots[8].Count);
			Assert.Equal(14, this.Slots[19].Count);
			Assert.Equal(2, this.Slots[20].Count);
			// A closed game no longer answers the toolbar.
			this.game.Dispose();
			global::H.ToolbarHost.Toolbar.Buttons[0].ImageIndex = 3;
			this.Click(0);
			Assert.Equal(global::D.Flow.FlowState.Ready, this.Get("flowState"));
		}
		[Fact]
		public void DealButtonEndsWhenTheHighSlotsHoldTooFewCards()
		{
			this.DealAndClear();
			global::D.Card bottom = this.Lay(8, 2, 5);
			this.Lay(8, 2, 6);
			this.Lay(20, 2, 7);
			this.Click(0);
			this.Pump(global::D.Flow.FlowState.Ready);
			Assert.Same(bottom, this.Slots[8][1]);
			this.Slots[20].Clear();
			this.Click(0);
			this.Pump(global::D.Flow.FlowState.Ready);
			Assert.True(global::H.ToolbarHost.Toolbar.Buttons[0].Enabled);
		}
		[Fact]
		public void EighthCompletedPileWins()
		{
			this.DealAndClear();
			this.LayPileToJack(0);
			this.Lay(8, 1, 12);
			// Seven piles already counted, so the queen's pile is the eighth.
			typeof(GameForm).GetField("completedPiles", GameTests.Hidden).SetValue(this.game, 7);
			this.Press(8);
			this.Press(0);
			Assert.Equal(global::D.Flow.FlowState.Won, this.Get("flowState"));
			// The win message is GetString(5), which answers "#5".
			Assert.Equal("#5", this.Get("message"));
			Assert.False(global::H.ToolbarHost.Toolbar.Buttons[0].Enabled);
			Assert.False(global::H.ToolbarHost.Toolbar.Buttons[2].Enabled);
		}
		[Fact]
		public void FoundationTopIsNotSelectedAndAMarkedQueenTakesNoCard()
		{
			this.DealAndClear();
			this.LayPileToJack(0);
			this.Lay(0, 1, 12).Marked = true;
			global::D.Card king = this.Lay(8, 1, 13);
			// Pressing the foundation's top selects nothing.
			this.Press(0);
			Assert.Null(this.Get("selectedCard"));
			this.Press(8);
			this.Press(0);
			Assert.Same(king, this.Slots[8][0]);
			Assert.Equal(13, this.Slots[0].Count);
		}
		[Fact]
		public void ChoicePanelKeepsExactlyOneOptionChecked()
		{
			this.Choose(0);
			// Choosing the checked option again leaves it checked.
			this.Choose(0);
			Assert.Equal(new bool[]{true, false, false}, ChoicePanel.SelectedFlags);
			this.Choose(2);
			Assert.Equal(new bool[]{false, false, true}, ChoicePanel.SelectedFlags);
		}
	}
}
