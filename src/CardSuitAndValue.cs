/*
 * Suit and value enums where Num equals the count of the standard entries listed before it.
 */
namespace BidWhist {
	public enum CardSuit {
		Diamond = 0, Club, Heart, Spade,
 		Num,
		Varies,
		None
	}

	public enum CardValue {
		// In minimum value order...
		Ace = 0, Two, Three, Four, Five, Six,
		Seven, Eight, Nine, Ten, Jack, Queen, King,
		/// <summary>
		/// Num is 13, so jokers and later entries fall outside the 0 to 12 range.
		/// </summary>
		Num,
		JokerBig, JokerLittle,
		// -------------
		Varies,
		None
	}
}
