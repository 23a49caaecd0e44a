/*
 * Checks the static MoveRules directly. CanStack is expected true where the first card is one rank
 * above the second in the same suit, with an ace above a king. FindTarget is expected to rewrite
 * its ref slot with the stack the card should go to.
 */
namespace Solitaire.Tests
{
	using Xunit;

	public class MoveRulesTests
	{
		[Fact]
		public void CanStackTakesOneRankHigherInSuitAndAnAceOnAKing()
		{
			Assert.True(MoveRules.CanStack(new global::D.Card(1, 1), new global::D.Card(1, 13)));
			Assert.True(MoveRules.CanStack(new global::D.Card(2, 6), new global::D.Card(2, 5)));
			Assert.False(MoveRules.CanStack(new global::D.Card(1, 6), new global::D.Card(2, 5)));
			Assert.False(MoveRules.CanStack(new global::D.Card(2, 7), new global::D.Card(2, 5)));
		}
		[Theory]
		[InlineData(4, 3, 13, 3, 2)]
		[InlineData(2, 4, 13, 0, 2)]
		[InlineData(1, 1, 13, 3, 3)]
		[InlineData(2, 1, 1, 0, 5)]
		public void FindTargetPicksTheSlotOfTheCardsSuit(int mode, int suit, int rank, int slot, int expected)
		{
			// Twenty-one empty stacks with only a suit-1 king in slot 5; the last row expects that
			// slot for the suit-1 ace in mode 2.
			global::D.CardStack[] stacks = new global::D.CardStack[21];
			for(int index = 0; index < 21; index++)
			{
				stacks[index] = new global::D.CardStack();
			}
			stacks[5].Push(new global::D.Card(1, 13));
			MoveRules.Mode = mode;
			try
			{
				Assert.True(MoveRules.FindTarget(new global::D.Card(suit, rank), ref slot, ref stacks));
				Assert.Equal(expected, slot);
			}
			finally
			{
				// Mode is static, so it goes back to 4, the value GameTests sets, even when an
				// assertion fails.
				MoveRules.Mode = 4;
			}
		}
	}
}
