namespace BidWhist {
	// Implements the mode the game is in
	internal enum BidMode {
		None,				// No mode at all, dealing...
		SelectBookAndDir,	// You're the bidder, you're bidding books so go!
		SelectTrumpSuit,	// You're the bidder, pick the trump suit.
		SelectDirection,	// You're the bidder, pick the direction (no trump selected).
		CurrentBid			// You're in bid mode, you can only pass or increase the current bid!
	};

	// Implements a bid result.
	internal enum BidType {
		None,		// Not set

		// Books
		BookThree = 3, 				// Increase bid to 3, requiring 9 points for your partnership
		/// <summary>
		/// Each book step adds one to both the bid and the required points, so the points always
		/// equal the bid plus 6.
		/// </summary>
		BookFour = BookThree + 1,	// Increase bid to 4, requiring 10 points for your partnership
		BookFive = BookThree + 2,	// Increase bid to 5, requiring 11 points for your partnership
		BookSix = BookThree + 3, 	// Increase bid to 6, requiring 12 points for your partnership
		BookSeven = BookThree + 4, 	// Increase bid to 7, requiring 13 points for your partnership
		/// <summary>
		/// NumBooks is 5, the count of book bids from three to seven.
		/// </summary>
		NumBooks = BookSeven - BookThree + 1,

		// Direction
		DirUptown = 10,		// If they have 13 cards, they win if they win the last book, otherwise they lose
		DirDowntown = 11,	// If they have 13 cards, they lose if they win the last book, otherwise they win
		DirNoTrump = 12,	// They're not playing with a trump! Get 'em!
		/// <summary>
		/// NumDirs is 3 and NumTrumps is 4; each group's values are consecutive from its first
		/// entry.
		/// </summary>
		NumDirs = DirNoTrump - DirUptown + 1,

		// Trump suit...
		TrumpDiamond = 20,	// Trump suit is diamonds
		TrumpClub	= 21,	// Trump suit is clubs
		TrumpHeart	= 22,	// Trump suit is hearts
		TrumpSpade	= 23,	// Trump suit is spades
		NumTrumps = TrumpSpade - TrumpDiamond + 1,

		// Bid or Pass...
		Bid = 30,			// The bid is a bid
		Pass = 31			// The bid is a pass
	}
}
