namespace BidWhist {
	// Implements kind of spread that happens in the middle of the board...
	public enum SpreadKind {
		/// <summary>
		/// None means no spread is under way in the middle of the board.
		/// </summary>
		None,	// No spread currently happening
		Book,	// Spread of a book is happening right now
		Run		// Spread of a run is happening right now
	}
}
