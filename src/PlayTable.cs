/*
 * Runs one four-seat Bid Whist table. It builds one card object for each suit and value plus two
 * jokers, deals twelve cards to each seat plus a kitty, and drives the bidding, the first book and
 * the tricks, animating and drawing the cards each frame. Update is a state machine over State
 * that advances on elapsed seconds. Inside Playing, StartTurn, EndTurn and CompleteEndTurn pass
 * the turn around while PlayPhase tracks where the round stands. In a network session, local moves
 * are applied and broadcast as nine-byte PlayerPackage messages; CheckGameplayData replays
 * received moves only for the seat whose turn it is, and AI seats are computed on every machine
 * from the same host-seeded deal. AIHandProperties sorts a hand into per-suit lists and estimates
 * books for bids and plays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace BidWhist
{
	/// <summary>
	/// Owns the card objects, the seats and the renderer for its lifetime. Dispose also removes the
	/// GamerLeft handler added in the constructor, so the session stops calling back into the table
	/// once it is discarded.
	/// </summary>
	internal sealed class PlayTable : IDisposable
	{
		/// <summary>
		/// Four seats of twelve cards each. UpdateDeal stops dealing to a seat once it holds
		/// NumCardsPerPlayer, and GetTeamMatePlayerIndex pairs seats modulo NumPlayers.
		/// </summary>
		public const int NumPlayers = 4;
		public const int NumCardsPerPlayer = 12;

		/// <summary>
		/// Seconds a seat gets per turn. StartTurn loads this into timeGoToNext, and AIPlay
		/// measures its own short waits as offsets from it (one second to bid or play, five seconds
		/// for the first book).
		/// </summary>
		private const float TimeLimitPerPlayer = 30;
		/// <summary>
		/// Seconds shown after a round's winning animation ends before StartRound begins the next
		/// round.
		/// </summary>
		private const float RoundEndingTime = 3;
		/// <summary>
		/// Seconds the game-over text stays up before the game restarts or the table reports that
		/// it should close.
		/// </summary>
		private const float GameEndingTime = 4;
		private const float PrepareTime = 6;
		/// <summary>
		/// Pause after a card is played while a trick is still open, and the duration of the card
		/// flight to the trick winner.
		/// </summary>
		private const float DefaultTransitionTime = 0.4f;
		/// <summary>
		/// Loaded into renegeMsgDisplayTime when TryPlaceCard refuses a card; Draw counts it down
		/// while showing the message.
		/// </summary>
		private const float RenegeMsgDisplayTime = 1;
		/// <summary>
		/// Table direction for each seat. Seats are placed in creation order and the index wraps
		/// after four, so the first seat created always sits at (0, -1).
		/// </summary>
		private static readonly Point[] PlayersPos = { new Point(0, -1), new Point(-1, 0), new Point(0, 1), new Point(1, 0) };
		private const float NetResponseWaitTime = 0.1f;
		/// <summary>
		/// One card leaves the deck per this many seconds in UpdateDeal; EndTurn also uses it as
		/// the pause after a bid.
		/// </summary>
		private const float DealCardTime = 0.05f;
		private const float DeckOffsetX = 46.2f;
		private const float DeckOffsetTime = DefaultTransitionTime;
		
		/// <summary>
		/// When true, TryPlaceCard lets a joker be played on any lead in a no-trump hand, and
		/// GetWeakestCard discards a joker first in that case.
		/// </summary>
		private static readonly bool UseJokersInNoTrump = true;      

		/// <summary>
		/// In single player the human always holds seat 0; IsCrtPlayerLocal and IsPlayerLocal rely
		/// on this.
		/// </summary>
		private const int HumanPlayerIndex = 0;

		/// <summary>
		/// SendCurrentState puts (int)state on the wire, so reordering members changes what other
		/// machines decode. QueryState makes Update and HandlePlayerInput idle.
		/// </summary>
		private enum State
		{
			QueryState,
			Preparing,
			Syncing,
			Serving,
			Playing,
			RoundOver,
			GameOver
		}

		/// <summary>
		/// Stages of one round. StartTurn moves from Bidding to HighestBidder once bidding has gone
		/// round, FinalizeHighestBid moves to FirstBook, and the turn after the first book is
		/// placed moves to Main.
		/// </summary>
		private enum PlayPhase
		{
			Bidding,
			HighestBidder,
			FirstBook,
			Main
		}

		/// <summary>
		/// Voice state for one remote gamer: ByMe is set by MuteGamer, ByHim by a Mute message from
		/// that gamer. Voice is sent to him only while both are false.
		/// </summary>
		private struct MutedGamer
		{
			public byte Id;
			public bool ByMe, ByHim;
			public MutedGamer(byte gamerId)
			{
				Id = gamerId;
				ByMe = ByHim = false;
			}
		}

		/// <summary>
		/// Seat order handed out by the host. StartRound fills seats in list order, and
		/// InsertTicket keeps the list sorted by OrderNumber.
		/// </summary>
		private struct Ticket
		{
			public byte GamerId;
			public int OrderNumber;
			public Ticket(byte gamerId, int orderNumber)
			{
				GamerId = gamerId;
				OrderNumber = orderNumber;
			}
		}


#region private 'enums and structs'

		/// <summary>
		/// One network message: a flag byte and two ints, written and read in the same order.
		/// playerIndex is filled only when a message is read, from the sender's Tag, and is -1 for
		/// a sender without a seat.
		/// </summary>
		private sealed class PlayerPackage
		{
			/// <summary>
			/// The flag travels as a byte cast from this enum, so every machine must use the same
			/// member order.
			/// </summary>
			public enum DescFlag
			{
				InitialBid,
				HighestBid,
				PlaceFirstBook,
				PlaceCard,
				RandomSeed,
				GoodToGo,
				Abandoned,
				QueryCurrentState,
				CurrentState,
				WantToPlay,
				CancelPlay,
				PlayOrderNumber,
				Ticket,
				Mute
			}

			/// <summary>
			/// SimulateEntireRound divides the packet length by this value, so it must match what
			/// WritePackage writes.
			/// </summary>
			public const int SizeBytes = 1 + 4 + 4;    //flag + int(param1) + int(param2)

			/// <summary>
			/// Seat of the sender, taken from the gamer's Tag when the message was read.
			/// CheckGameplayData compares it with crtPlayerIdx.
			/// </summary>
			int playerIndex;

			DescFlag flag;
			int param1, param2;
			/// <summary>
			/// Set once a message has been acted on. ReceiveNetworkData sets it at once for the
			/// local gamer's own echoes, because those moves were applied before sending.
			/// </summary>
			bool used;

			/// <summary>
			/// Card table used only by ToString to name the card behind a PlaceCard or
			/// PlaceFirstBook index.
			/// </summary>
			static Card[] cardsRef;  //DEBUG

			public int PlayerIndex { get { return playerIndex; } }
			public DescFlag Flag { get { return flag; } }
			public int Param1 { get { return param1; } }
			public int Param2 { get { return param2; } }
			public bool Used { get { return used; } set { used = value; } }

			
			public static void InitializeDebug(Card[] cards)
			{
				cardsRef = cards;
			}

			public static void DisposeDebug(ArrayR<PlayerPackage> ownPackages, int idxNextPackageToUse)
			{

			}


			public PlayerPackage(DescFlag flag, int param1, int param2)
			{
				this.flag = flag;
				this.param1 = param1;
				this.param2 = param2;
			}

			/// <summary>
			/// Copies only the flag and both parameters; SendCurrentState uses it to resend the
			/// stored seed message.
			/// </summary>
			public PlayerPackage(PlayerPackage package)
			{
				param1 = package.param1;
				param2 = package.param2;
				flag = package.flag;
			}

			/// <summary>
			/// Reads exactly what WritePackage writes: one flag byte, then two Int32 values, nine
			/// bytes in all.
			/// </summary>
			public PlayerPackage(PacketReader packetReader, int playerIndex)
			{
				this.playerIndex = playerIndex;

				flag = (DescFlag)packetReader.ReadByte();
				param1 = packetReader.ReadInt32();
				param2 = packetReader.ReadInt32();

				DebugWriteData(false);
			}

			public void WritePackage(PacketWriter packetWriter)
			{
				packetWriter.Write((byte)flag);
				packetWriter.Write(param1);
				packetWriter.Write(param2);

				DebugWriteData(true);
			}


			public void DebugWriteData(bool sent)
			{				
			}

			/// <summary>
			/// Appends the card's own text when the message carries a card index inside the card
			/// table; other flags print only their raw fields.
			/// </summary>
			public override string ToString()
			{
				string output = string.Format("{0} {1} {2} {3} ", (byte)flag, param1, param2, flag.ToString());

				if (((flag == DescFlag.PlaceCard) || (flag == DescFlag.PlaceFirstBook)) && param1 >= 0 && param1 < cardsRef.Length) {
					Card card = cardsRef[param1];
					output += card.ToString() + " ";
				}

				return output;
			}
		}

		/// <summary>
		/// Result of ComputeBooksForSuit for one suit: estimated books won, length of the winning
		/// run from the top, and the strongest value held (None when the suit is empty).
		/// </summary>
		private struct AISuitProp
		{
			/// <summary>
			/// Second index of the result tables filled by NewComputeBid: slot 0 assumes no trump,
			/// slot 1 treats the suit as trump with the jokers added.
			/// </summary>
			public const int IdxNoTrump = 0;
			public const int IdxTrump = 1;

			public int NumBooks;
			public int NumContiguous;
			public CardValue BestCardValue;
			public AISuitProp(int numBooks, int numContiguous, CardValue bestCardValue)
			{
				NumBooks = numBooks;
				NumContiguous = numContiguous;
				BestCardValue = bestCardValue;
			}

			public override string ToString()
			{
				return string.Format("Books: {0} | Contig: {1}", NumBooks, NumContiguous);
			}
		}

		/// <summary>
		/// A fresh snapshot of one AI hand, rebuilt for every decision. The last list holds the
		/// whole hand and the others are indexed by (int)CardSuit. All lists are sorted by
		/// ascending value, so an ace shows up at the head of its suit list.
		/// </summary>
		private class AIHandProperties
		{
			int aiPlayerIdx, teamMatePlayerIdx, wonBidPlayerIdx;
			public LinkedList<Card>[] Lists;
			public CardSuit BiggestSuit;
			public int NumCardsBiggestSuit;
			public int NumAces;
			public int NumJokers;

			/// <summary>
			/// The whole hand: every suited card in ascending value, with the jokers placed at the
			/// front (big joker first) after sorting.
			/// </summary>
			public LinkedList<Card> ListAll { get { return Lists[Lists.Length - 1]; } }
			   
			/// <summary>
			/// Builds the sorted lists, the longest suit, and the ace and joker counts from the
			/// player's current cards.
			/// </summary>
			public AIHandProperties(int aiPlayerIdx, Player aiPlayer)
			{
				this.aiPlayerIdx = aiPlayerIdx;

				Lists = new LinkedList<Card>[5];
				for (int iList = Lists.Length - 1; iList >= 0; iList--)
					Lists[iList] = new LinkedList<Card>();

				Card bigJoker = null;
				Card littleJoker = null;
				int numCards = aiPlayer.NumCards;
				for (int iCard = 0; iCard < numCards; iCard++) {
					Card card = aiPlayer.GetCard(iCard);
					// Jokers are held aside so the sorted insertion below never sees them; they
					// are put at the front of ListAll at the end.
					if (card.Suit == CardSuit.Varies) {
						if (card.Value == CardValue.JokerBig) bigJoker = card; else littleJoker = card;
						continue;
					}
					// Each suited card is inserted twice, first into its suit list and then into
					// ListAll. The insertion goes in front of the first card with a greater value,
					// so equal values keep their dealing order.
					for (int iJump = 0; iJump < 2; iJump++) {
						LinkedList<Card> li = iJump == 0 ? Lists[(int)card.Suit] : ListAll;
						LinkedListNode<Card> node = li.First;
						for (; node != null; node = node.Next) {
							if (card.Value < node.Value.Value) {
								li.AddBefore(node, card);
								break;
							}
						}
						if (node == null) li.AddLast(card);
					}
				}

				// Scans from spades down to index 0 and switches only on a strictly larger count,
				// so a tie keeps the suit found first. For example, five hearts against five
				// spades keeps spades.
				int idxMaxSuit = (int)CardSuit.Spade;
				BiggestSuit = (CardSuit)idxMaxSuit;
				for (int iSuit = idxMaxSuit - 1; iSuit >= 0; iSuit--) {
					int numInSuit = Lists[iSuit].Count;
					if (Lists[idxMaxSuit].Count < numInSuit) {
						idxMaxSuit = iSuit;
						BiggestSuit = (CardSuit)idxMaxSuit;
					}

					// An ace at the head of a suit list means the suit holds that ace.
					if (numInSuit > 0 && Lists[iSuit].First.Value.Value == CardValue.Ace) NumAces++;
				}
				NumCardsBiggestSuit = Lists[idxMaxSuit].Count;

				// Adding the little joker first and then the big one leaves the big joker at the
				// very head of ListAll.
				if (littleJoker != null) {
					ListAll.AddFirst(littleJoker);
					NumJokers = 1;
				}
				if (bigJoker != null) {
					ListAll.AddFirst(bigJoker);
					NumJokers++;
				}
			}

			/// <summary>
			/// Must be called before GetBetterCard, which checks whether the current winning card
			/// belongs to the teammate; AIChoosePlaceCard does this.
			/// </summary>
			public void SetPlayersIndices(int teamMatePlayerIdx, int wonBidPlayerIdx)
			{
				this.teamMatePlayerIdx = teamMatePlayerIdx;
				this.wonBidPlayerIdx = wonBidPlayerIdx;
			}

			/// <summary>
			/// Count-based estimate: 1 for an ace heading the longest suit, plus 4, 5 or 6 for that
			/// suit's length, plus the other aces when no joker is held or the joker count
			/// otherwise. Below 3 it returns false with BookThree. Example: longest suit of six
			/// headed by an ace, no jokers, one other ace gives 1 + 6 + 1 = 8.
			/// </summary>
			public bool ComputeBid(out BidType bookBid, out BidType dirBid)
			{
				bool withAce = Lists[(int)BiggestSuit].First.Value.Value == CardValue.Ace;
				int nBid = withAce ? 1 : 0;
				if (NumCardsBiggestSuit >= 6) nBid += 6;
				else {
					if (NumCardsBiggestSuit == 5) nBid += 5;
					else if (NumCardsBiggestSuit == 4) nBid += 4;
				}
				if (NumJokers == 0) {
					nBid += NumAces - (withAce ? 1 : 0);
					dirBid = BidType.DirNoTrump;
				}
				else {
					nBid += NumJokers;
					dirBid = ComputeDirection(false);
				}

				if (nBid < 3) {
					bookBid = BidType.BookThree;
					return false;
				}
				bookBid = (BidType)nBid;
				return true;
			}

			/// <summary>
			/// Counts suited cards below Eight as low and the rest as high, skipping jokers and
			/// value 0. Uptown wins only with strictly more high cards, so a tie gives Downtown.
			/// </summary>
			public BidType ComputeDirection(bool all)
			{
				LinkedList<Card> list = all ? ListAll : Lists[(int)BiggestSuit];
				int lower = 0, upper = 0;
				foreach (Card card in list)
				{
					if (card.Value == 0 || card.Suit == CardSuit.Varies) continue;
					if (card.Value < CardValue.Eight) lower++; else upper++;
				}
				return lower < upper ? BidType.DirUptown : BidType.DirDowntown;
			}

			/// <summary>
			/// Tries each suit four ways through ComputeBooksForSuit (uptown with trump, uptown
			/// without, downtown with trump, downtown without) and stores the results in two
			/// tables. It then picks, per direction, the best total of books and runs, and keeps
			/// the better direction.
			/// </summary>
			public bool NewComputeBid(out BidType bookBid, out BidType dirBid, out CardSuit trumpSuit)
			{				
				int numSuits = (int)CardSuit.Num;
				AISuitProp[,] resultDownProps = new AISuitProp[numSuits, 2];  //"0" if no trump suit, "1" if it has trump suit
				AISuitProp[,] resultUpProps = new AISuitProp[numSuits, 2];

				for (int iSuit = 0; iSuit < numSuits; iSuit++) {
					LinkedList<Card> list = Lists[iSuit];
					// iUpDown 0 and 1 fill the uptown table and 2 and 3 the downtown one; the even
					// value of each pair is the trump case.
					for (int iUpDown = 0; iUpDown < 4; iUpDown++) {
						BidType testDir;
						AISuitProp[,] testResults;
						bool testTrump;

						if (iUpDown < 2) {
							testDir = BidType.DirUptown;
							testResults = resultUpProps;
							testTrump = iUpDown == 0;

						} else {
							testDir = BidType.DirDowntown;
							testResults = resultDownProps;
							testTrump = iUpDown == 2;
						}
						ComputeBooksForSuit(iSuit, testDir, testTrump, null, testResults);
					}
				}				

				dirBid = BidType.None;
				trumpSuit = CardSuit.None;
				int iBestBestBooksAmongSuits = -1, iBestBestContAmongSuits = -1;
				for (int iTestDir = 0; iTestDir < 2; iTestDir++) {
					BidType testDir;
					AISuitProp[,] testResults;
					if (iTestDir == 0) {
						testDir = BidType.DirUptown;
						testResults = resultUpProps;
					} else {
						testDir = BidType.DirDowntown;
						testResults = resultDownProps;
					}

					// Total books and run lengths over all four suits when none of them is trump.
					int totalBooksNoTrump = 0, totalContNoTrump = 0;
					for (int iSuit = 0; iSuit < numSuits; iSuit++) {
						totalBooksNoTrump += testResults[iSuit, AISuitProp.IdxNoTrump].NumBooks;
						totalContNoTrump += testResults[iSuit, AISuitProp.IdxNoTrump].NumContiguous;
					}

					//Calculate the best suit possible among the 4 possibles
					int bestBooks = -1, bestCont = -1;
					CardSuit bestTrumpSuit = CardSuit.None;
					// Trump suit candidate: most books as trump, with a longer winning run
					// breaking ties. The first suit is always accepted because both bests start at
					// -1.
					for (int iSuit = 0; iSuit < numSuits; iSuit++) {
						int books = testResults[iSuit, AISuitProp.IdxTrump].NumBooks;
						int cont = testResults[iSuit, AISuitProp.IdxTrump].NumContiguous;
						if ((bestBooks < books) || ((bestBooks == books) && (bestCont < cont))) {
							bestBooks = books;
							bestCont = cont;
							bestTrumpSuit = (CardSuit)iSuit;
						}
					}

					// Replaces the chosen suit's no-trump score with its trump score and keeps the
					// other suits' no-trump scores. Example: no-trump totals 5 books, trump suit
					// alone 4 as trump and 2 as no-trump, giving 4 + 5 - 2 = 7.
					bestBooks += totalBooksNoTrump - testResults[(int)bestTrumpSuit, AISuitProp.IdxNoTrump].NumBooks;  //asume the other players will cooperate for no-trump suits
					bestCont += totalContNoTrump - testResults[(int)bestTrumpSuit, AISuitProp.IdxNoTrump].NumContiguous;

					//Compare the result with for "NoTrump" case
					if ((bestBooks < totalBooksNoTrump) || ((bestBooks == totalBooksNoTrump) && (bestCont < totalContNoTrump))) {
						bestBooks = totalBooksNoTrump;
						bestCont = totalContNoTrump;
						bestTrumpSuit = CardSuit.None;
					}

					//Choose the overall best Up or Dowtown
					if ((iTestDir == 0) || (iBestBestBooksAmongSuits < bestBooks) ||
						((iBestBestBooksAmongSuits == bestBooks) && (iBestBestContAmongSuits < bestCont))) {
						dirBid = testDir;
						trumpSuit = bestTrumpSuit;
						iBestBestBooksAmongSuits = bestBooks;
						iBestBestContAmongSuits = bestCont;
					}
				}

				//Finally, convert to BookBid
				iBestBestBooksAmongSuits += 2;
				iBestBestBooksAmongSuits -= 6;
				if (iBestBestBooksAmongSuits >= 7) bookBid = BidType.BookSix;
				else if (iBestBestBooksAmongSuits >= (int)BidType.BookThree) bookBid = (BidType)iBestBestBooksAmongSuits;
				else {
					bookBid = BidType.BookThree;
					if (iBestBestBooksAmongSuits < (int)BidType.BookThree-1) return false;
				}
				
				return true;
			}

			/// <summary>
			/// Plays the suit out in imagination. It lists the values held and the values opponents
			/// may hold, both strongest first for the direction, and then takes the player's best
			/// value trick by trick against the opponents' best. Results go into resultSuitProp
			/// when that table is given.
			/// </summary>
			public AISuitProp ComputeBooksForSuit(int suitIdx, BidType direction, bool withTrumpSuit, LinkedList<CardValue>[] playedValues, AISuitProp[,] resultSuitProp)
			{
				LinkedList<Card> li = Lists[suitIdx];
				LinkedList<CardValue> valuesPlayer = new LinkedList<CardValue>();    //values in this Suit that the player has
				LinkedList<CardValue> valuesOpponent = new LinkedList<CardValue>();  //values in this Suit that the opponents can have

				//First, populate the LinkedList "valuesPlayer" with the values this player has in this suit
				LinkedListNode<Card> cardNode;
				int iValue;
				CardValue cardValue;
				// Uptown, the loop walks King down to value 1, matching held cards from the top of
				// the ascending list. The ace is then put at the front of whichever list owns it,
				// because value 0 is excluded from the loop but ranks highest.
				if (direction == BidType.DirUptown) {
					cardNode = li.Last;
					for (iValue = (int)CardValue.King; iValue > 0; iValue--) {
						cardValue = (CardValue)iValue;
						if (cardNode != null && cardNode.Value.Value == cardValue) {
							valuesPlayer.AddLast(cardValue);
							cardNode = cardNode.Previous;
						} else valuesOpponent.AddLast(cardValue);
					}

					//Take it the last of the list to compensate for increment below
					if (li.First != null && li.First.Value.Value == CardValue.Ace) 
						valuesPlayer.AddFirst(CardValue.Ace);
					else
						valuesOpponent.AddFirst(CardValue.Ace);

				} else {  //Downtown
					// Downtown, the walk starts at value 0, so a held ace comes first and ranks
					// above every low card.
					cardNode = li.First;
					for (iValue = 0; iValue < (int)CardValue.Num; iValue++) {
						cardValue = (CardValue)iValue;
						if (cardNode != null && cardNode.Value.Value == cardValue) {
							valuesPlayer.AddLast(cardValue);
							cardNode = cardNode.Next;
						} else valuesOpponent.AddLast(cardValue);
					}
				}

				// As trump, the jokers rank above everything and go to the front. With one joker
				// held, ListAll's head tells which one it is; the other is left to the opponents.
				if (withTrumpSuit) {
					if (NumJokers == 0) {
						valuesOpponent.AddFirst(CardValue.JokerLittle);
						valuesOpponent.AddFirst(CardValue.JokerBig);
					} else if (NumJokers == 1) {
						//just pick one of the two!
						if (ListAll.First.Value.Value == CardValue.JokerBig) {
							valuesPlayer.AddFirst(CardValue.JokerBig);
							valuesOpponent.AddFirst(CardValue.JokerLittle);
						} else {
							valuesPlayer.AddFirst(CardValue.JokerLittle);
							valuesOpponent.AddFirst(CardValue.JokerBig);
						}
					} else {	//NumJokers == 2
						valuesPlayer.AddFirst(CardValue.JokerLittle);
						valuesPlayer.AddFirst(CardValue.JokerBig);
					}
				} 

				//Next, remove from "valuesOppoent" the list the cards that have already been played
				if (playedValues != null) {
					LinkedList<CardValue> li2 = playedValues[suitIdx];
					LinkedListNode<CardValue> node = valuesOpponent.First;
					while (node != null) {
						if (li2.Find(node.Value) != null) {
							LinkedListNode<CardValue> tempNode = node;
							node = node.Next;
							valuesOpponent.Remove(tempNode);
						} else
							node = node.Next;
					}
				}

				//Now, we can compute
				int nBooks = 0, nCont = 0, nSkipping = -100;
				CardValue bestCardValue = CardValue.None;

				// Each pass is one trick. A win counts a book and removes three of the opponents'
				// weakest values; a loss spends their strongest value plus two weakest. Either way
				// four cards leave play.
				while (valuesPlayer.Count > 0) {
					CardValue value = valuesPlayer.First.Value;
					valuesPlayer.RemoveFirst();
					if (bestCardValue == CardValue.None) bestCardValue = value;

					int d;
					if ((valuesOpponent.Count == 0) || (IsBetter(value, valuesOpponent.First.Value, direction, withTrumpSuit))) {
						nBooks++;
						d = 3;
						// The run counts wins from the top. The first loss negates it to freeze
						// it; a loss before any win sets the -100 marker, and later wins leave the
						// marker alone. Example uptown with King and Queen but no Ace: the King
						// loses to the Ace (run becomes -100) and the Queen then beats the
						// next-highest value, giving 1 book and a run of 0.
						if (nCont >= 0) nCont++;
					} else {
						valuesOpponent.RemoveFirst();
						d = 2;
						if (nCont == 0) nCont = nSkipping; else if (nCont > 0) nCont = -nCont;
					}
					for (; (d > 0) && (valuesOpponent.Count > 0); d--) valuesOpponent.RemoveLast();
				}
				// Turns the frozen or marker value back into a plain run length.
				nCont = (nCont == nSkipping) ? 0 : Math.Abs(nCont);

				AISuitProp suitProp = new AISuitProp(nBooks, nCont, bestCardValue);

				if (resultSuitProp != null) {
					resultSuitProp[suitIdx, withTrumpSuit ? AISuitProp.IdxTrump : AISuitProp.IdxNoTrump] = suitProp;
				}

				return suitProp;
			}

			/// <summary>
			/// Card order for the AI. As trump, the big joker beats all, the little joker beats all
			/// but the big one, and any suited card loses to a joker. Without trump, jokers lose to
			/// suited cards, and the big joker beats only the little one. Then downtown lower wins
			/// (ace is 0), and uptown the ace wins before higher values.
			/// </summary>
			private bool IsBetter(CardValue value, CardValue compValue, BidType dirBid, bool withTrumpSuit)
			{
				if (withTrumpSuit) {
					if (value == CardValue.JokerBig) return true;
					if (value == CardValue.JokerLittle) return compValue != CardValue.JokerBig;
					if ((compValue == CardValue.JokerBig) || (compValue == CardValue.JokerLittle)) return false;

				} else {
					if (value == CardValue.JokerBig) return compValue == CardValue.JokerLittle;
					if (value == CardValue.JokerLittle) return false;
					if ((compValue == CardValue.JokerBig) || (compValue == CardValue.JokerLittle)) return true;
				}

				if (dirBid == BidType.DirDowntown) return value < compValue;
				if (value == CardValue.Ace) return true; else if (compValue == CardValue.Ace) return false; else return value > compValue;
			}

			/// <summary>
			/// Returns a card that should take the trick, or null to let AIChoosePlaceCard fall
			/// back to GetWeakestCard. theBigJoker is simply ListAll's head when any joker is held,
			/// so it can be the little joker.
			/// </summary>
			public Card GetBetterCard(Card bestCard, int bestCardPlayerIdx, BidType dirBid, CardSuit followSuit, CardSuit trumpSuit, LinkedList<CardValue>[] playedValues)
			{
				LinkedList<Card> listChosen = null;
				Card cardChoosen = null;
				Card theBigJoker = NumJokers > 0 ? ListAll.First.Value : null;

				if ((bestCard != null) && (followSuit != CardSuit.Varies)) {
					// A joker is winning: leave it when the teammate played it, and beat a little
					// joker with the strongest joker held.
					if (bestCard.Suit == CardSuit.Varies) {
						if (bestCardPlayerIdx == teamMatePlayerIdx) return null;
						if (bestCard.Value == CardValue.JokerLittle) return theBigJoker;
						return null;

					}

					//Try same suit
					listChosen = Lists[(int)followSuit];
					// Void in the suit to follow: trump in with an ace-headed or highest trump
					// uptown, or the lowest trump downtown. When out of trumps too, or when the
					// led suit is itself trump, the joker is played; without a trump suit, the
					// fallback is returned.
					if (listChosen.Count == 0) {
						if (trumpSuit != CardSuit.None) {
							if (trumpSuit != followSuit) {
								listChosen = Lists[(int)trumpSuit];
								if (listChosen.Count == 0) return theBigJoker;
								if (dirBid == BidType.DirUptown) {
									if (listChosen.First.Value.Value == CardValue.Ace) return listChosen.First.Value;
									return listChosen.Last.Value;
								} else
									return listChosen.First.Value;
							}
							return theBigJoker;
						}
						return null;
					}

					// An ace is winning: leave it to a teammate; otherwise only a joker can beat
					// it, and only when the suit is trump.
					if (bestCard.Value == CardValue.Ace) {
						if (bestCardPlayerIdx == teamMatePlayerIdx) return null;
						if (followSuit == trumpSuit) return theBigJoker;
						return null;
					}

					// Walks down from the highest card while cards still beat the winning card,
					// ending on the cheapest winner. If none beats it, a held ace is played.
					if (dirBid == BidType.DirUptown) {
						LinkedListNode<Card> node = listChosen.Last;
						for (; node != null; node = node.Previous) {
							Card card = node.Value;
							if (card.Value > bestCard.Value) {
								cardChoosen = card;
							}
							else {
								break;
							}
						}
						if ((cardChoosen == null) && (listChosen.First.Value.Value == CardValue.Ace)) cardChoosen = listChosen.First.Value;
					}
					else {
						// Downtown, a held ace is the first pick, but any card lower than the
						// winning one replaces it. The walk stops at the first card not lower, so
						// the result is the highest card that still wins.
						LinkedListNode<Card> node = listChosen.First;
						Card first = listChosen.First.Value;
						if (first.Value == CardValue.Ace) {
							cardChoosen = first;
							node = node.Next;
						}
						for (; node != null; node = node.Next) {
							Card card = node.Value;
							if (card.Value < bestCard.Value) {
								cardChoosen = card;
							}
							else {
								break;
							}
						}
					}
					

				} else {	//We didn't find the follow suit here

					//Skip Joker cards here!
					const int NumSuits = (int)CardSuit.Num;
					// Leading, or when the suit to follow is Varies: picks the suit with the
					// longest winning run, then the most books, counting books already played. An
					// empty best-so-far (BestCardValue None) is always replaced. Its strongest
					// value is then found in that suit's list.
					AISuitProp bestProp = new AISuitProp(0, 0, CardValue.None);	
					int iBestSuit = -1;
					for (int iSuit = 0; iSuit < NumSuits; iSuit++) {
						bool withTrumpSuit;
						if ((int)trumpSuit == iSuit) {
							withTrumpSuit = true;
						} else {
							withTrumpSuit = false;
						}
						AISuitProp prop = ComputeBooksForSuit(iSuit, dirBid, withTrumpSuit, playedValues, null);
						if ((iBestSuit < 0) || (bestProp.NumContiguous < prop.NumContiguous) || 
							(bestProp.NumContiguous == prop.NumContiguous && bestProp.NumBooks < prop.NumBooks) ||
							bestProp.BestCardValue == CardValue.None) {
							bestProp = prop;
							iBestSuit = iSuit;
						}
					}						

					listChosen = Lists[iBestSuit];
					foreach (Card card in listChosen) {
						if (card.Value == bestProp.BestCardValue) {
							cardChoosen = card;
							break;
						}
					}
				}

				return cardChoosen;
			}

			/// <summary>
			/// Picks a card to throw away: the follow suit's cheapest card when held, otherwise a
			/// joker, otherwise a short non-trump suit, otherwise whatever is left.
			/// </summary>
			public Card GetWeakestCard(BidType dirBid, CardSuit followSuit, CardSuit trumpSuit)
			{
				//First try not pool a jocker!
				if ((trumpSuit == CardSuit.None) && UseJokersInNoTrump && NumJokers > 0) return ListAll.First.Value;

				Card cardChoosen = null;
				LinkedList<Card> listChosen = null;

				//Am I the follow Suit, pick the low card (only weal if the cards are not contigous)
				if (followSuit != CardSuit.Varies) {
					listChosen = Lists[(int)followSuit];
					if (listChosen.Count == 0) listChosen = null;
				}

				//Pick from the shortest suit
				if (listChosen == null) {
					//First priority: Jokers (except logically if trumpSuit == None and UseJokersInNoTrump==true)
					if (NumJokers > 0) return ListAll.First.Value;

					// Prefers suits not headed by an ace, then shorter ones. An ace-headed choice
					// yields to any non-ace suit or any shorter suit; a non-ace choice yields only
					// to a shorter non-ace suit. Trump and empty suits are skipped.
					for (int i = 0; i < (int)CardSuit.Num; i++) {
						LinkedList<Card> li = Lists[i];
						if (li.Count == 0 || i == (int)trumpSuit) continue;
						if (listChosen == null)
							listChosen = li;
						else {
							if (listChosen.First.Value.Value == CardValue.Ace) {
								if (li.First.Value.Value != CardValue.Ace || listChosen.Count > li.Count)
									listChosen = li;
							}
							else {
								if (li.First.Value.Value != CardValue.Ace && listChosen.Count > li.Count)
									listChosen = li;
							}
						}
					}
				}

				if (listChosen != null) {
					// Uptown throws the lowest card but keeps a leading ace unless it is the only
					// card; downtown throws the highest value, the last in the list.
					if (dirBid == BidType.DirUptown) {
						if (listChosen.Count == 1 || listChosen.First.Value.Value != CardValue.Ace)
							cardChoosen = listChosen.First.Value;
						else
							cardChoosen = listChosen.First.Next.Value;
					}
					else
						cardChoosen = listChosen.Last.Value;
				} else {
					//If we don't have even cards in any other suits. What is the lowest card
					listChosen = ListAll;

					if (dirBid == BidType.DirUptown) {
						LinkedListNode<Card> node = listChosen.First;
						cardChoosen = node.Value;
						while (cardChoosen.Suit == CardSuit.Varies || cardChoosen.Value == CardValue.Ace) {
							if (node.Next == null) break;
							node = node.Next;
							cardChoosen = node.Value;
						}
					} else
						cardChoosen = listChosen.Last.Value;
				}

				return cardChoosen;
			}
			
			/// <summary>
			/// Fills resultCards with numNeeded discards for the first book. Cards of the longest
			/// suit (no trump) or of the trump suit are held back in cardsFromShortestSuit and used
			/// only after everything else.
			/// </summary>
			public void GetDumpCards(BidType dirBid, CardSuit trumpSuit, ArrayR<Card> resultCards, int numNeeded)
			{
				LinkedList<Card> list = ListAll;
				LinkedList<Card> cardsFromShortestSuit = new LinkedList<Card>();

				if (trumpSuit == CardSuit.None) {
					// No trump, uptown: ascending walk skipping suited aces. Jokers lead ListAll
					// and are not in the longest suit, so they are discarded first.
					if (dirBid == BidType.DirUptown) {
						foreach (Card card in list) {
							if ((card.Suit != CardSuit.Varies) && (card.Value == CardValue.Ace)) continue;
							if (card.Suit != BiggestSuit) {
								resultCards.Add(card);
								if (resultCards.Count == numNeeded) return;
							} else
								cardsFromShortestSuit.AddLast(card);
						}
					} else {
						// No trump, downtown: jokers taken first, then a walk from the highest
						// value down, keeping the longest suit back.
						foreach (Card card in list) {
							if (card.Suit == CardSuit.Varies) resultCards.Add(card); else break;
						}

						LinkedListNode<Card> node = list.Last;
						for (; node != null; node = node.Previous) {
							Card card = node.Value;
							if (card.Suit != BiggestSuit) {
								resultCards.Add(card);
								if (resultCards.Count == numNeeded) return;
							} else
								cardsFromShortestSuit.AddLast(card);
						}
					}
				} else {
					// With trump, uptown: jokers and aces are kept, and other cards are discarded
					// from the lowest up.
					if (dirBid == BidType.DirUptown) {
						foreach (Card card in list) {
							if ((card.Suit == CardSuit.Varies) || (card.Value == CardValue.Ace)) continue;
							if (card.Suit != trumpSuit) {
								resultCards.Add(card);
								if (resultCards.Count == numNeeded) return;
							} else
								cardsFromShortestSuit.AddLast(card);
						}
					} else {
						// With trump, downtown: a walk from the highest value down discards every
						// non-trump card, jokers included.
						LinkedListNode<Card> node = list.Last;
						for (; node != null; node = node.Previous) {
							Card card = node.Value;
							if (card.Suit != trumpSuit) {
								resultCards.Add(card);
								if (resultCards.Count == numNeeded) return;
							} else
								cardsFromShortestSuit.AddLast(card);
						}
					}
				}
				//if we need more cards, add them from the shortest suit
				foreach (Card card in cardsFromShortestSuit) {
					resultCards.Add(card);
					if (resultCards.Count == numNeeded)
						break;
				}
			}
		}
#endregion

		/// <summary>
		/// Card k of suit s sits at k + s * (int)CardValue.Num, with the big joker at Length - 2
		/// and the little one at Length - 1. These indices travel in PlaceCard and PlaceFirstBook
		/// messages.
		/// </summary>
		private Card[] cards;
		/// <summary>
		/// Holds the same objects as cards; Draw sorts it each frame.
		/// </summary>
		private Card[] renderCards;       //same list as cards, but reordered to paint back to front (prevents z-order problem)
		/// <summary>
		/// Per-suit values that have gone into finished books, read by the AI's book estimates.
		/// Jokers count under the trump suit and are skipped in no trump. Cleared each round.
		/// </summary>
		private LinkedList<CardValue>[] playedValues;

		private Deck stockDeck;
		private KittyOrSpread kittyOrSpread;
		private ArrayR<Card> selectedCards;
		private ArrayR<Player> players;
		/// <summary>
		/// Seat whose turn it is, or -1 between rounds and while dealing; CrtPlayer then returns
		/// null.
		/// </summary>
		private int crtPlayerIdx;
		/// <summary>
		/// Seat that bids first. Set to -1 for a new game; StartTurn makes it 0 and then moves it
		/// one seat on each round.
		/// </summary>
		private int beginPlayerIdx;
		private int wonBidPlayerIdx;
		private State state;
		private PlayPhase playPhase;
		/// <summary>
		/// Counts down the turn in Playing (the timer text shows its whole seconds) and the end
		/// delays in RoundOver and GameOver.
		/// </summary>
		private float timeGoToNext;      //time left before to go for the next player turn
		/// <summary>
		/// Pause after a move. While it is positive, no new move is taken; when it runs out,
		/// CompleteEndTurn hands the turn on.
		/// </summary>
		private float crtTransitionTime;
		private WinningAnim winningAnim;
		private Player prevGameWinner1, prevGameWinner2;
		private Random random;
		private DynamicRenderer dynRenderer;
		private float renegeMsgDisplayTime;
		/// <summary>
		/// Sent with each RandomSeed. StartRound uses it to find the current round's seed among
		/// queued messages.
		/// </summary>
		private int roundIndex;       //incremented each new round (it is used as a reference for the random seed)

		private NetworkSession networkSession;
		private PlayerIndex ?controllingPlayerIndex;
		private Player localPlayer;
		private PacketWriter packetWriter;
		private PacketReader packetReader;
		/// <summary>
		/// Queued gameplay messages in arrival order, replayed by CheckForSeed and
		/// CheckGameplayData.
		/// </summary>
		private ArrayR<PlayerPackage> packages;
		private int idxNextPackageToUse;              //index in 'packages' field where to start to read for the packages to user
		/// <summary>
		/// Seat order from the host, sorted by OrderNumber; a gamer who leaves before being seated
		/// has his ticket removed.
		/// </summary>
		private LinkedList<Ticket> tickets;
		/// <summary>
		/// True only while SimulateEntireRound runs; StartRound skips trimming the queue then, and
		/// UpdateDeal passes it to AddCard.
		/// </summary>
		private bool simulate;
		private ArrayR<MutedGamer> mutedGamers;

		private bool controllerConnected;
		private int crtCardIdx;

		private Useful.Limits clickArea;

		private bool interactionEnabled;
		private bool emulateController = false;

		private Player CrtPlayer { get { return crtPlayerIdx >= 0 ? players[crtPlayerIdx] : null; } }
		/// <summary>
		/// Without a session only seat 0 is local; with one, only the seat built from the local
		/// gamer. -1 is never local.
		/// </summary>
		private bool IsCrtPlayerLocal { get { if (crtPlayerIdx < 0) return false; return networkSession == null ? crtPlayerIdx == HumanPlayerIndex : localPlayer == CrtPlayer; } }

		public bool IsPlayerLocal(Player player) { return IsMultiplayer ? player == localPlayer : player == players[0]; }
		
		//Network
		private bool IsMultiplayer { get { return networkSession != null; } }
		private LocalNetworkGamer LocalGamer { get { return IsMultiplayer ? networkSession.LocalGamers[0] : null; } }
		private bool IsSimulated { get { return simulate; } }
		private bool UsingController { get { return controllerConnected || emulateController; } }

		public PlayTable(ScreenManager screenManager, NetworkSession networkSession, PlayerIndex? controllingPlayerIndex)
		{
			//Create network session
			this.networkSession = networkSession;
			// Network messages reuse the game's shared PacketWriter and PacketReader.
			if (networkSession != null) {
				packetWriter = ((BidWhistGame)screenManager.Game).PacketWriter;
				packetReader = ((BidWhistGame)screenManager.Game).PacketReader;
				networkSession.GamerLeft += OnNetworkSessionGamerLeft;
			}
			this.controllingPlayerIndex = controllingPlayerIndex;


			//Create cards
			int numCardSuits = (int)CardSuit.Num;
			int numCardsPerSuit = (int)CardValue.Num;

			// Both arrays hold the same objects: suited cards in suit-major order, then the two
			// jokers.
			cards = new Card[Card.TotalNumCards];
			renderCards = new Card[Card.TotalNumCards];

			playedValues = new LinkedList<CardValue>[numCardSuits];
			for (int iSuit = 0; iSuit < numCardSuits; iSuit++) {
				CardSuit suit = (CardSuit)iSuit;
				for (int iValue = 0; iValue < numCardsPerSuit; iValue++) {
					Card card = new Card((CardValue)iValue, suit);
					cards[iValue + iSuit * numCardsPerSuit] = card;
					renderCards[iValue + iSuit * numCardsPerSuit] = card;
				}
				playedValues[iSuit] = new LinkedList<CardValue>();
			}
			// iJoker 2 puts the big joker at Length - 2 and iJoker 1 the little one at Length - 1,
			// matching GetCardIndex and GetCardFromSuitAndValue.
			for (int iJoker = 2; iJoker > 0; iJoker--) {
				Card card = new Card(iJoker == 2 ? CardValue.JokerBig : CardValue.JokerLittle, CardSuit.Varies);
				cards[cards.Length - iJoker] = card;
				renderCards[cards.Length - iJoker] = card;
			}

			selectedCards = new ArrayR<Card>(0, KittyOrSpread.TotalNumKittyCards);
			stockDeck = new Deck(0, 0);
			kittyOrSpread = new KittyOrSpread();
			players = new ArrayR<Player>(0, NumPlayers);
			random = new Random();

			dynRenderer = new DynamicRenderer(screenManager);

			packages = new ArrayR<PlayerPackage>(0, 64);
			tickets = new LinkedList<Ticket>();

			// Screen region centred on the table; during the first book, a click there with a full
			// selection confirms the discard.
			clickArea = new Useful.Limits(Resolution.VirtWidthOver2, Resolution.VirtHeightOver2, 200, 50, true);

			PlayerPackage.InitializeDebug(cards);
		}

		public void Dispose()
		{
			if (networkSession != null)
				networkSession.GamerLeft -= OnNetworkSessionGamerLeft;

			if (winningAnim != null) { winningAnim.Dispose(); winningAnim = null; }

			for (int iPlayer = 0; iPlayer < players.Count; iPlayer++)
				players[iPlayer].Dispose();
			if (dynRenderer != null) { dynRenderer.Dispose(); dynRenderer = null; }

			PlayerPackage.DisposeDebug(packages, idxNextPackageToUse);
		}

		/// <summary>
		/// Moves every card below the screen. In a session it empties the message queue, asks the
		/// host for a ticket unless spectating, and waits in Preparing. Offline it starts a round
		/// at once.
		/// </summary>
		public void PrepareStartGame()
		{
			foreach (Card card in cards) {
				card.TranslateTo(0, Resolution.VirtHeight, 0);
			}

			if (IsMultiplayer) {
				packages.Clear();
				idxNextPackageToUse = 0;
				crtPlayerIdx = -1;
				if (!IsSpectator(LocalGamer))
					SendPlayWish(true);
				simulate = false;
				state = State.Preparing;
			} else
				StartRound(true);
		}

		/// <summary>
		/// Starts a round. A new game rebuilds the seats; a later round only clears books, hands
		/// and bids. Both reset timers, deck, kitty and played values, then enter Syncing to agree
		/// on the shuffle.
		/// </summary>
		private void StartRound(bool newGame)
		{
			if (newGame) {
				//Players
				for (int iPlayer = 0; iPlayer < players.Count; iPlayer++)
					players[iPlayer].Dispose();
				players.Clear();

				localPlayer = null;
				crtPlayerIdx = -1;
				beginPlayerIdx = -1;

				if (IsMultiplayer) {
					int idxStartPos = 0;

					//Connected human players
					int idxPlayer = 0;
					// One seat per ticket whose gamer is still in the session, at most four, in
					// ticket order. The seat index goes into the gamer's Tag, which later maps
					// incoming messages and departures to seats.
					LinkedListNode<Ticket> nodeTicket = tickets.First;
					while (nodeTicket != null && idxPlayer < NumPlayers) {
						Ticket ticket = nodeTicket.Value;
						NetworkGamer gamer = networkSession.FindGamerById(ticket.GamerId);
						Player player;
						if (gamer != null) {
							player = new Player(PlayersPos[idxStartPos], gamer);
							players.Add(player);
							gamer.Tag = idxPlayer;
							if (gamer.IsLocal) {
								localPlayer = player;
							}
							idxStartPos = idxStartPos == PlayersPos.Length - 1 ? 0 : idxStartPos + 1;
							idxPlayer++;
						}
						nodeTicket = nodeTicket.Next;
					}

					//AI players
					for (int idxAIPlayer = 1; idxPlayer < NumPlayers; idxPlayer++, idxAIPlayer++) {
						Player player = new Player(PlayersPos[idxStartPos], string.Format(Resources.AIPlayer, idxAIPlayer));
						players.Add(player);
						idxStartPos = idxStartPos == PlayersPos.Length - 1 ? 0 : idxStartPos + 1;
					}

					// Built once per session for every remote gamer and kept across games, so mute
					// choices survive a restart.
					if (mutedGamers == null) {
						mutedGamers = new ArrayR<MutedGamer>(0, networkSession.AllGamers.Count);
						foreach (NetworkGamer gamer in networkSession.AllGamers) {
							if (gamer.IsLocal) continue;
							mutedGamers.Add(new MutedGamer(gamer.Id));
						}
					}

				} else {
					//Non-tournament: first player human, other lazy smart players
					for (int iPlayer = 0, idxAI = 1; iPlayer < NumPlayers; iPlayer++) {
						string gamertag;
						Player player = null;
						// Seat 0 uses the signed-in gamer on the controlling pad when one is
						// found; otherwise, or if reading the signed-in list throws, a generic
						// human name is used.
						if (iPlayer == HumanPlayerIndex) {
							//Human player
							bool retrieved = false;
							try {
								SignedInGamerCollection gamers = SignedInGamer.SignedInGamers;
								foreach (SignedInGamer gamer in gamers) {
									if (controllingPlayerIndex.HasValue) {
										if (gamer.PlayerIndex == controllingPlayerIndex.Value) {
											player = new Player(PlayersPos[iPlayer], gamer);
											retrieved = true;
											break;
										}
									}
								}
							} catch (Exception ex) {
								gamertag = ex.Message;
							}
							if (!retrieved)
								player = new Player(PlayersPos[iPlayer], Resources.HumanPlayer);
						}
						else {
							gamertag = string.Format(Resources.AIPlayer, idxAI++);
							player = new Player(PlayersPos[iPlayer], gamertag);
						}
						players.Add(player);
					}
				}

				prevGameWinner1 = prevGameWinner2 = null;

			}
			else {
				//New round (but same game)
				crtPlayerIdx = -1;
				foreach (Player player in players) {
					player.ResetBooksWon();
					player.RemAllCards();
					player.BidInterface.Reset();
				}
			}

			timeGoToNext = 0;
			crtTransitionTime = 0;
			interactionEnabled = false;

			selectedCards.Clear();

			stockDeck.ClearDeck();
			stockDeck.TranslateTo(0, 0, 0);

			kittyOrSpread.Reset();
			crtCardIdx = -1;

			foreach (LinkedList<CardValue> iList in playedValues)
				iList.Clear();

			//Skip previous round's packages
			if (!IsSimulated) {
				int i;
				for (i = packages.Count - 1; i >= 0; i--) {
					PlayerPackage package = packages[i];
					if (package.Flag != PlayerPackage.DescFlag.RandomSeed) continue;
					if (package.Param2 == roundIndex) break;
				}
				if (i < 0) 
					packages.Clear();
				else 
					if (i > 0) packages.RemUntil(i-1);
				idxNextPackageToUse = 0;
			}
			

			state = State.Syncing;
		}

		/// <summary>
		/// The winning animation receives the declarer and the teammate; Update leaves RoundOver
		/// only after the animation ends.
		/// </summary>
		private void EndRound()
		{
			state = State.RoundOver;
			winningAnim = new WinningAnim(this, players, wonBidPlayerIdx, GetTeamMatePlayerIndex(wonBidPlayerIdx));
		}

		/// <summary>
		/// With first set, the next seat in rotation opens bidding. Otherwise the turn passes to
		/// setCrtPlayerIdx, or to the next seat when it is negative. During bidding this also
		/// decides whether bidding is over.
		/// </summary>
		private void StartTurn(bool first, int setCrtPlayerIdx)
		{
			if (first) {
				//The first play starts just to the left of the bider (or the dealer if nobody have bidded)
				//Switch to next player
				if (beginPlayerIdx < 0) beginPlayerIdx = 0; else beginPlayerIdx = (beginPlayerIdx + 1 < players.Count) ? beginPlayerIdx + 1 : 0;
				crtPlayerIdx = beginPlayerIdx;

				CrtPlayer.BidInterface.SetBidMode(BidMode.SelectBookAndDir);

				playPhase = PlayPhase.Bidding;

			}
			else {
				//Switch to next player (UPDATE AIPlay method if the order is modified)
				if (setCrtPlayerIdx < 0)
					crtPlayerIdx = (crtPlayerIdx + 1 < players.Count) ? crtPlayerIdx + 1 : 0;
				else
					crtPlayerIdx = setCrtPlayerIdx;

				if (playPhase == PlayPhase.Bidding) {
					//Find the highest player bidding on the first round
					int idxMaxPlayer = crtPlayerIdx - 1 < 0 ? players.Count - 1 : crtPlayerIdx - 1;
					for (int i = 0; i < players.Count; i++) {
						Player player = players[idxMaxPlayer];   //skip the players that didin't even bid
						if (!player.BidInterface.HasBidded || player.BidInterface.HasPassed) {
							idxMaxPlayer = idxMaxPlayer - 1 < 0 ? players.Count - 1 : idxMaxPlayer - 1;
						}
						else
							break;
					}

					//If current player hasn't bidded, assign the highest biddr
					if (CrtPlayer.BidInterface.HasBidded) {
						playPhase = PlayPhase.HighestBidder;
						crtPlayerIdx = idxMaxPlayer;
						BidInterface crtBidIntf = players[crtPlayerIdx].BidInterface;
						BidType maxBestType, maxNewestType;
						crtBidIntf.GetBids(out maxBestType, out maxNewestType);
						if (maxNewestType == BidType.DirNoTrump)
							crtBidIntf.SetBidMode(BidMode.SelectDirection);
						else
							crtBidIntf.SetBidMode(BidMode.SelectTrumpSuit);
						wonBidPlayerIdx = idxMaxPlayer;

					}
					else {
						// Bidding goes on: the current seat gets the bids it must beat, and
						// whether the seat after it has already bid.
						BidType otherBestType, otherNewestType;
						players[idxMaxPlayer].BidInterface.GetBids(out otherBestType, out otherNewestType);

						int otherPlayerIdx = (crtPlayerIdx + 1) % players.Count;
						bool otherBidIsHighest = players[otherPlayerIdx].BidInterface.HasBidded;
						BidInterface crtBidIntf = players[crtPlayerIdx].BidInterface;
						crtBidIntf.SetBidMode(BidMode.SelectBookAndDir);
						crtBidIntf.SetCurrentMaxBids(otherBestType, otherNewestType, otherBidIsHighest);
					}

				}
				else if (playPhase == PlayPhase.FirstBook) {
					//Do nothing but change state
					playPhase = PlayPhase.Main;

				}
			}

			timeGoToNext = TimeLimitPerPlayer;
			
			//Enable user interaction
			interactionEnabled = true;
			SelectDeselectUsingController(false);
		}

		/// <summary>
		/// Sets the pause before the next turn by phase: 0.4 s after a card, 2.4 s once the trick
		/// holds four cards, 1.5 s after the first book, and DealCardTime after a bid. It also
		/// stops the timer and disables input.
		/// </summary>
		private void EndTurn(int playerIdx)
		{
			if (playPhase == PlayPhase.Main) {
				//Wait a little bit between card is played and then go again. Wait more if the book is complete
				if (kittyOrSpread.NumCards < NumPlayers)
					crtTransitionTime = DefaultTransitionTime;
				else
					crtTransitionTime = 2.4f;
			}

			else if (playPhase == PlayPhase.FirstBook)
				crtTransitionTime = 1.5f;

			else //(playPhase == PlayPhase.Bidding || playPhase == PlayPhase.HighestBidder)
				crtTransitionTime = DealCardTime;

			timeGoToNext = 0;

			//Disable user interaction
			interactionEnabled = false;
			SelectDeselectUsingController(true);
		}

		private void CompleteEndTurn()
		{
			// Main phase asks the kitty who takes the trick; after the first book the discarding
			// seat keeps the cards as a book.
			if (playPhase == PlayPhase.Main || playPhase == PlayPhase.FirstBook) {
				int idxPlayerToGive;
				if (playPhase == PlayPhase.Main) 
					idxPlayerToGive = kittyOrSpread.ComputeHighest(GetHighestBidding());
				else 
					idxPlayerToGive = crtPlayerIdx;

				// A non-negative winner collects the cards; a negative result just passes the
				// turn.
				if (idxPlayerToGive >= 0) {
					Player playerGoBook = players[idxPlayerToGive];
					ArrayR<Card> allCards = kittyOrSpread.GetAllCards();

					// Converts the winner's books position from screen space (origin top-left, Y
					// down) to table space centred on the screen with Y up.
					Vector2 posToGo = playerGoBook.GetBooksWonAndTeamScorePos(true);
					posToGo.X -= Resolution.VirtWidthOver2;
					posToGo.Y = -(posToGo.Y - Resolution.VirtHeightOver2);
					foreach (Card card in allCards) {
						card.TranslateRotate(posToGo.X, posToGo.Y, Card.DefaultZ, playerGoBook.GetLocalAngle(true), DefaultTransitionTime);
						card.SetScaleTransformation();
					}
					// Played values must be read before ClearAllCards empties the trick.
					StorePlayedValues();
					kittyOrSpread.ClearAllCards();

					kittyOrSpread.SetPlayMode(idxPlayerToGive);
					playerGoBook.SetNewBookWon();

					//Verify if we should go for another round
					if (playerGoBook.NumCards > 0)
						StartTurn(false, idxPlayerToGive);
					else
						EndRound();

				}
				else {
					//Kitty was not a real book (because of joker?)
					StartTurn(false, -1);
				}
			}
			else
				StartTurn(false, -1);
		}

		/// <summary>
		/// Locks the bid display, broadcasts the packed bid when this move began locally, and ends
		/// the turn.
		/// </summary>
		private void FinalizeInitialBid(int playerIdx, bool send)
		{
			BidInterface bidInf = players[playerIdx].BidInterface;
			bidInf.SetBidMode(BidMode.CurrentBid);

			if (send) {
				SendInitialBid(bidInf.GetPackedBids());
			}

			EndTurn(playerIdx);
		}

		/// <summary>
		/// The declarer picks up the kitty and, with no turn change, moves straight to choosing the
		/// first book. The teammate is shown the winning bid; the other two seats have their bid
		/// displays reset.
		/// </summary>
		private void FinalizeHighestBid(int playerIdx, bool send)
		{
			Player player = players[playerIdx];
			BidInterface bidInf = player.BidInterface;
			bidInf.SetBidMode(BidMode.CurrentBid);

			//Get Kitty or Spread cards
			ArrayR<Card> allCards = kittyOrSpread.GetAllCards();
			bool mustAnimateHV = IsPlayerLocal(player);
			foreach (Card card in allCards)
				player.AddCard(card, mustAnimateHV, true);
			kittyOrSpread.ClearAllCards();
			kittyOrSpread.SetFirstBookMode();			
			
			//Change mode
			playPhase = PlayPhase.FirstBook;

			//change the bid mode for other players (click button area when the player is selecting his first book)
			//and more importantly updated bid mode of other players for more importnat: FirstBook animation
			int packedBids = bidInf.GetPackedBids();
			
			int teamMateIdx = GetTeamMatePlayerIndex(playerIdx);

			for (int iPlayer = 0; iPlayer < players.Count; iPlayer++) {
				if (iPlayer == crtPlayerIdx) continue;
				if (iPlayer == teamMateIdx) players[iPlayer].BidInterface.SetPackedBids(packedBids); else players[iPlayer].BidInterface.Reset();
			}
			

			if (send) {
				SendHighestBid(packedBids);
			}
		}

		/// <summary>
		/// Moves the selected discards into the kitty area as the first book. The send must happen
		/// before selectedCards is cleared, because SendPlaceFirstBook reads it.
		/// </summary>
		private void PlaceFirstBook(int playerIdx, bool send)
		{
			Player player = players[playerIdx];
			bool mustAnimateHV = IsPlayerLocal(player);

			foreach (Card card in selectedCards) {
				player.RemoveCard(card, mustAnimateHV);
				kittyOrSpread.AddCard(card, false);
			}

			if (send) {
				SendPlaceFirstBook();
			}

			selectedCards.Clear();
			EndTurn(crtPlayerIdx);
		}

		private void PlaceCard(int playerIdx, Card card, bool send)
		{
			Player player = players[playerIdx];
			player.RemoveCard(card, IsPlayerLocal(player));
			kittyOrSpread.AddCard(card, true);

			if (send) {
				SendPlaceCard(card);
			}

			EndTurn(playerIdx);
		}

		/// <summary>
		/// Checks the follow rules before playing. Refused cards only show the renege message, and
		/// the turn and its timer continue.
		/// </summary>
		private void TryPlaceCard(int playerIdx, Card card, bool send)
		{
			Player player = players[playerIdx];
			CardSuit trumpSuit = GetHighestBidding().GetBidTrumpSuit();
			CardSuit followSuit = kittyOrSpread.GetFollowSuit(trumpSuit);

			bool allow = false;
			// A joker may go on a joker or Varies lead, on a trump lead, when void in the led
			// suit, or on any lead in no trump while UseJokersInNoTrump is set.
			if (card.Suit == CardSuit.Varies) {
				//Can follow always trump suit (if the required suit doesn't exist) or Varies only if the suits do not exist in his card
				if (followSuit == CardSuit.Varies || followSuit == trumpSuit || player.GetCardOfSuit(followSuit, 0) == null)
					allow = true;
				else if (trumpSuit == CardSuit.None && UseJokersInNoTrump) {
					//No BidType would ask to follow a NoTrump suit
					allow = true;

				}

			} else {
				//Must follow suit if the player has (also in case of a Joker shown, if his suit doesn't exist)
				if (followSuit == CardSuit.Varies || card.Suit == followSuit) allow = true;
				else if (player.GetCardOfSuit(followSuit, 0) == null) {
					//Case we broke the trump suit to follow a shortsuit
					if (followSuit != trumpSuit || player.GetCardOfSuit(CardSuit.Varies, 0) == null)
						allow = true;
				}
			}

			if (allow)
				PlaceCard(playerIdx, card, send);
			else
				renegeMsgDisplayTime = RenegeMsgDisplayTime;
		}

		/// <summary>
		/// In a session the generator was reseeded from the round's RandomSeed, so every machine
		/// builds the same deck order.
		/// </summary>
		private void PrepareDeal()
		{
			stockDeck.BuildDeck(random, cards);
			tempPileDt = 0;
			tempNextPlayerIdx = 0;
		}

		private float tempPileDt;
		/// <summary>
		/// Deal cursor: 0 to 3 is the next seat, players.Count is the kitty, -1 means every hand is
		/// full, and -2 means the kitty sides have been merged.
		/// </summary>
		private int tempNextPlayerIdx;
		/// <summary>  Deals the cards to the players and the kitty; returns true once everything has been served  </summary>
		/// <param name="dt">   Deltatime  </param>
		private bool UpdateDeal(float dt)
		{
			if (dt <= 0) return false;

			bool mergeSides = false;
			if (tempNextPlayerIdx != -2) {
				int dxNumCards = (int)((tempPileDt + dt) / DealCardTime);
				tempPileDt = tempPileDt + dt - dxNumCards * DealCardTime;

				if (tempNextPlayerIdx >= 0) {
					for (int iCrt = 0; iCrt < dxNumCards; iCrt++) {
						if (tempNextPlayerIdx < players.Count) {
							Player player = players[tempNextPlayerIdx];
							if (player.NumCards == NumCardsPerPlayer) {
								tempNextPlayerIdx = -1;
								break;
							}
							Card card = stockDeck.DealCard();
							player.AddCard(card, IsPlayerLocal(player), !IsSimulated);

							// After the last seat, a card goes to the kitty while the kitty is
							// short; otherwise dealing wraps to seat 0. The order is four seats, a
							// kitty card, four seats, and so on.
							if (tempNextPlayerIdx + 1 < players.Count || kittyOrSpread.NumCards < KittyOrSpread.TotalNumKittyCards)
								tempNextPlayerIdx++;
							else
								tempNextPlayerIdx = 0;

						} else {
							Card card = stockDeck.DealCard();
							kittyOrSpread.AddCard(card, false);
							tempNextPlayerIdx = 0;
						}
					}
				} else {
					// Once the hands are full, the next card interval merges the kitty sides, and
					// the deal stays finished from then on.
					if (dxNumCards > 0) {
						tempNextPlayerIdx = -2;
						kittyOrSpread.MergeSides();
						mergeSides = true;
					}
				}
			}
			else mergeSides = true;

			// The deal ends only after the merge and after every seat reports all its cards added.
			bool allServed = true;
			foreach (Player player in players) {
				if (!player.AllCardsAdded()) allServed = false;
			}

			return mergeSides && allServed;
		}

		/// <summary>  Called when a player abandons  </summary>
		/// <param name="playerAbandon">   The player (if local, we send the package, otherwise it has been reveived)  </param>
		private void OnPlayerAbandon(Player playerAbandon)
		{
			//Get an AI for this player but do not report absance but if he was the local player
			if (playerAbandon == localPlayer) {
				SendAbandoning();
				localPlayer = null;
			}
			
			playerAbandon.SetAbandon();

			//The last player standing wins
			int numPlayers = 0, iPlayer;
			for (iPlayer = 0; iPlayer < players.Count; iPlayer++) {
				if (players[iPlayer].Abandoned) {
				}
				else numPlayers++;
			}
			if (numPlayers < 2) {
				timeGoToNext = GameEndingTime;
				state = State.GameOver;
			}			
		}

		/// <summary>
		/// Local departures are ignored. A gamer without a Tag never got a seat, so only his ticket
		/// is removed; a seated gamer's seat is marked abandoned.
		/// </summary>
		private void OnNetworkSessionGamerLeft(object sender, GamerLeftEventArgs e)
		{
			NetworkGamer gamer = e.Gamer;
			if (gamer.IsLocal) return;

			if (gamer.Tag == null) {
				//Player left before the game started
				for (LinkedListNode<Ticket> node = tickets.First; node != null; node = node.Next) {
					if (gamer.Id == node.Value.GamerId) {
						tickets.Remove(node);
						break;
					}
				}
			}
			else {
				//Player left while he had a player slot
				int idxPlayer = (int)gamer.Tag;			//The tag returns an object which can be casted back to an int
				// A Tag can point outside the current seats while StartRound is rebuilding them,
				// so out-of-range indices are ignored.
				if (idxPlayer >= 0 && idxPlayer < players.Count) {	//Maybe just been added or we are accessing the players when they are being re-built
					OnPlayerAbandon(players[idxPlayer]);
				}
			}
		}

		/// <summary>
		/// Outside a tournament nobody is a spectator. Inside one, a gamer is a spectator when the
		/// tournament does not know his gamertag or marks him as spectating.
		/// </summary>
		private bool IsSpectator(Gamer gamer)
		{
			bool spectator = false;
			if (TournamentComponent.IsTournamentOn) {
				TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerByTag(gamer.Gamertag);
				if (tourGamer == null || tourGamer.IsSpectating) spectator = true;
			}
			return spectator;
		}

		/// <summary>
		/// Inverse of the layout of cards. Example: value 3 of suit 2 maps to 3 + 2 *
		/// (int)CardValue.Num. A Varies card that is not a joker gives -1.
		/// </summary>
		private int GetCardIndex(Card card)
		{
			if (card.Suit != CardSuit.Varies)
				return (int)card.Value + (int)card.Suit * (int)CardValue.Num;
			else {
				if (card.Value == CardValue.JokerBig) return cards.Length-2;
				if (card.Value == CardValue.JokerLittle) return cards.Length-1;
				return -1;
			}
		}

		private Card GetCardFromSuitAndValue(CardSuit suit, CardValue value)
		{
			// Any Varies value other than the big joker maps to the little joker.
			if (suit == CardSuit.Varies) {
				if (value == CardValue.JokerBig) return cards[cards.Length - 2]; else return cards[cards.Length - 1];
			} else
				return cards[(int)value + (int)suit * (int)CardValue.Num];
		}

		private BidInterface GetHighestBidding()
		{
			Player player = players[wonBidPlayerIdx];
			return player.BidInterface;
		}

		/// <summary>
		/// Partners sit opposite: seats 0 and 2, and seats 1 and 3.
		/// </summary>
		private int GetTeamMatePlayerIndex(int playerIdx)
		{
			return (playerIdx + 2) % NumPlayers;
		}

		private void StorePlayedValues()
		{
			BidInterface bidIntf = GetHighestBidding();
			CardSuit trumpSuit = bidIntf.GetBidTrumpSuit();
			BidType dirBid = bidIntf.GetBidDir();
			ArrayR<Card> allCards = kittyOrSpread.GetAllCards();
			foreach (Card card in allCards) {
				CardSuit cardSuit = card.Suit;
				// In no trump, jokers are left out of the played values; otherwise they are filed
				// under the trump suit.
				if (cardSuit == CardSuit.Varies) {
					if (trumpSuit == CardSuit.None)
						continue;
					else
						cardSuit = trumpSuit;
				}
				playedValues[(int)cardSuit].AddLast(card.Value);
			}
		}
#region methods

		/**
		 * Player input
		 */
		public void HandlePlayerInput(InputState input, PlayerIndex playerIndex)
		{
			//Skip rendering if we are waiting for remote network messages
			if (state == State.QueryState) return;

			DebugInput(input, playerIndex);

			// Cards and bid buttons respond only on a local seat's turn, in Playing, while
			// interaction is enabled.
			if (!IsCrtPlayerLocal || state != State.Playing || !interactionEnabled) return;
			if (!emulateController) {
				SetResetController(input, playerIndex);
				if (UsingController) HandleControllerInputOnCards(input, playerIndex); else HandleMouseInputOnCards(input);
			}
			else {
				HandleControllerInputOnCards(input, playerIndex);
			}
		}

		private void HandleMouseInputOnCards(InputState input)
		{
			bool leftButton;
			// The view-space position hit-tests cards; the screen-space position drives the bid
			// buttons and the click area.
			bool pressRelease = input.IsLeftMouseButtonPress(out leftButton);
			Vector2 mousePosView = input.MousePosViewSpace;		//For IsPointInside on lcoation on Virtual screen 
			Vector2 mousePos = input.MousePosScreenSpace;		//For input on window-based trick controls
			bool mouseOverElem = false;

			Player player = CrtPlayer;

			if (pressRelease) {
				if (leftButton) {
					if (playPhase == PlayPhase.Bidding) {
						if (player.BidInterface.PressButton(mousePos)) {
							FinalizeInitialBid(crtPlayerIdx, true);

						}

					}
					else if (playPhase == PlayPhase.HighestBidder) {
						if (player.BidInterface.PressButton(mousePos)) {
							FinalizeHighestBid(crtPlayerIdx, true);
						}

					}
					else {
						Card card;
						// During the first book a click toggles a card in and out of the
						// selection. A click off the cards confirms only when exactly the kitty
						// count is selected and the click lands in clickArea.
						if (playPhase == PlayPhase.FirstBook) {
							card = player.MouseOverCard(mousePosView);
							if (card != null) {
								int idxCard = selectedCards.FindByValue(card);
								if (idxCard == -1) {
									player.SelectCard(card, true);
									selectedCards.Add(card);

								}
								else {
									player.SelectCard(card, false);
									selectedCards.RemAt(idxCard);
								}
							}
							else {
								if (selectedCards.Count == KittyOrSpread.TotalNumKittyCards && clickArea.IsPointInside(mousePos.X, mousePos.Y)) {
									PlaceFirstBook(crtPlayerIdx, true);
								}
							}
						}
						else {
							card = player.MouseOverCard(mousePosView);
							if (card != null) TryPlaceCard(crtPlayerIdx, card, true); 
						}						
					}

				}

			}
			else {
				// Without a press, the hover state decides whether RefreshHandCursor is told the
				// pointer is over something usable.
				if (!leftButton) {
					if ((playPhase == PlayPhase.Bidding) || playPhase == PlayPhase.HighestBidder) {
						if (player.BidInterface.MouseOver(mousePos)) mouseOverElem = true;
					}
					else {
						if (player.MouseOverCard(mousePosView) != null) {
							mouseOverElem = true;
						} else if (playPhase == PlayPhase.FirstBook) {
							if (clickArea.IsPointInside(mousePos.X, mousePos.Y)) mouseOverElem = true;
						}
					} 
				}
			}
			RefreshHandCursor(mouseOverElem);
		}

		private void RefreshHandCursor(bool mouseOverElement)
		{

		}

		private void HandleControllerInputOnCards(InputState input, PlayerIndex playerIndex)
		{
			Player player = CrtPlayer;
			PlayerIndex dummy;

			if ((playPhase == PlayPhase.Bidding) || playPhase == PlayPhase.HighestBidder) {
				//Button selection
				BidInterface bidIntf = player.BidInterface;
				// DPad or arrow keys move between bid buttons; A or Space presses the highlighted
				// one.
				if (input.IsNewButtonPress(Buttons.DPadLeft, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Left, playerIndex, out dummy)) {
					bidIntf.PrevButton();

				}
				else if (input.IsNewButtonPress(Buttons.DPadRight, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Right, playerIndex, out dummy)) {
					bidIntf.NextButton(false);
				}
				//Button press
				if (input.IsNewButtonPress(Buttons.A, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Space, playerIndex, out dummy)) {
					if (bidIntf.PressButton()) {
						if (playPhase == PlayPhase.Bidding)
							FinalizeInitialBid(crtPlayerIdx, true);
						else {
							// The bid highlight is cleared while the phase is still HighestBidder.
							// Once FinalizeHighestBid switches to FirstBook, selecting again
							// highlights the first card instead.
							SelectDeselectUsingController(true);
							FinalizeHighestBid(crtPlayerIdx, true);
							SelectDeselectUsingController(false);
						}
					}
				}

			}
			else {
				//Button selection
				if (input.IsNewButtonPress(Buttons.DPadLeft, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Left, playerIndex, out dummy)) {
					// Left and right wrap around the hand; Up adds the highlighted card to the
					// first-book selection and Down removes it.
					if (crtCardIdx > 0) crtCardIdx--; else crtCardIdx = player.NumCards - 1;

				}
				else if (input.IsNewButtonPress(Buttons.DPadRight, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Right, playerIndex, out dummy)) {
					if (crtCardIdx < player.NumCards - 1) crtCardIdx++; else crtCardIdx = 0;
				}

				//Button press
				if (playPhase == PlayPhase.FirstBook) {
					Card card = player.GetCard(crtCardIdx);

					if (input.IsNewButtonPress(Buttons.DPadUp, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Up, playerIndex, out dummy)) {
						if (selectedCards.FindByValue(card) < 0) {
							player.SelectCard(card, true);
							selectedCards.Add(card);
							SoundEngine.PlaySFX(AssetsLibrary.SFX.Select);
						}
					}
					else if (input.IsNewButtonPress(Buttons.DPadDown, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Down, playerIndex, out dummy)) {
						int idxCard = selectedCards.FindByValue(card);
						if (idxCard >= 0) {
							player.SelectCard(card, false);
							selectedCards.RemAt(idxCard);
							SoundEngine.PlaySFX(AssetsLibrary.SFX.Select);
						}
					}

					if (input.IsNewButtonPress(Buttons.A, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Space, playerIndex, out dummy))
						if (selectedCards.Count == KittyOrSpread.TotalNumKittyCards) PlaceFirstBook(crtPlayerIdx, true);

				}
				else {		//Card for the main phase
					if (input.IsNewButtonPress(Buttons.A, playerIndex, out dummy) || input.IsNewKeyPress(Keys.Space, playerIndex, out dummy)) {
						Card card = player.GetCard(crtCardIdx);
						TryPlaceCard(crtPlayerIdx, card, true);
					}
				}
			}
		}

		private void SetResetController(InputState input, PlayerIndex playerIndex)
		{
			// Reacts only to connect and disconnect changes: connecting highlights a button or
			// card, and disconnecting clears the highlight.
			if (!controllerConnected) {
				controllerConnected = input.CurrentGamePadStates[(int)playerIndex].IsConnected;
				if (controllerConnected) {
					SelectDeselectUsingController(false);
				}
			}
			else {
				controllerConnected = input.CurrentGamePadStates[(int)playerIndex].IsConnected;
				if (!controllerConnected) {
					SelectDeselectUsingController(true);
				}
			}
		}

		private void SelectDeselectUsingController(bool forceDeselect)
		{
			// A highlight is set only when not forced off, a controller is in use, and the turn is
			// local. Bid phases highlight a bid button; card phases start at card 0.
			if (!forceDeselect && UsingController && IsCrtPlayerLocal) {
				//Select
				if ((playPhase == PlayPhase.Bidding) || playPhase == PlayPhase.HighestBidder) {
					//Button mouse over
					CrtPlayer.BidInterface.NextButton(true);

				}
				else {
					//Card mouse over
					crtCardIdx = 0;
				}

			}
			else {
				//Deselect
				if ((playPhase == PlayPhase.Bidding) || playPhase == PlayPhase.HighestBidder)
					CrtPlayer.BidInterface.ResetOverButton();
				else {
					//Card mouse over
					crtCardIdx = -1;
				}
			}
		}

		private void DebugInput(InputState input, PlayerIndex playerIndex)
		{
		}
		
		/// Send / Receive game state

		private void ReceiveNetworkData()
		{
			// Drains every waiting message each frame. The sender's Tag gives the seat, or -1 for
			// a sender without one.
			if (!IsMultiplayer) return;

			LocalNetworkGamer localGamer = LocalGamer;
			NetworkGamer sender;

			while (localGamer.IsDataAvailable) {
				localGamer.ReceiveData(packetReader, out sender);
				int idxPlayer = sender.Tag != null ? (int)sender.Tag : -1;

				PlayerPackage package = new PlayerPackage(packetReader, idxPlayer);
				// Moves are queued for CheckGameplayData and setup messages are handled at once.
				// An Abandoned message is applied at once for a remote seat and also queued.
				if (package.Flag == PlayerPackage.DescFlag.RandomSeed ||
				   package.Flag == PlayerPackage.DescFlag.InitialBid ||
				   package.Flag == PlayerPackage.DescFlag.HighestBid ||
				   package.Flag == PlayerPackage.DescFlag.PlaceFirstBook ||
				   package.Flag == PlayerPackage.DescFlag.PlaceCard) {

					if (sender.IsLocal) package.Used = true;   //we already did it
					packages.Add(package);

				}
				else if (package.Flag == PlayerPackage.DescFlag.Abandoned) {
					if (!sender.IsLocal && package.PlayerIndex >= 0 && package.PlayerIndex < players.Count) {
						Player player = players[package.PlayerIndex];
						OnPlayerAbandon(player);
					}
					packages.Add(package);

				}
				else {
					byte senderId;
					// The host gives each requester the next number in arrival order and
					// broadcasts it. A cancel removes every ticket of that gamer.
					if (package.Flag == PlayerPackage.DescFlag.WantToPlay) {
						if (localGamer.IsHost) {
							senderId = sender.Id;
							int ticketNumber = tickets.Count;
							tickets.AddLast(new Ticket(senderId, ticketNumber));
							SendPlayOrderNumber(senderId, ticketNumber);
						}
					}
					else if (package.Flag == PlayerPackage.DescFlag.CancelPlay) {
						senderId = sender.Id;
						LinkedListNode<Ticket> ticketNode = tickets.First;
						while (ticketNode != null) {
							if (ticketNode.Value.GamerId == senderId) {
								LinkedListNode<Ticket> tempNode = ticketNode;
								ticketNode = ticketNode.Next;
								tickets.Remove(tempNode);
							}
							else
								ticketNode = ticketNode.Next;
						}
					}

					else if (package.Flag == PlayerPackage.DescFlag.PlayOrderNumber) {
						// The host already added the ticket when it handed out the number, so only
						// other machines insert it.
						if (!sender.IsLocal) InsertTicket(package);
					}

					else if (package.Flag == PlayerPackage.DescFlag.GoodToGo) {
						//We know the other terminals are going to start the game too
					}

					else if (package.Flag == PlayerPackage.DescFlag.QueryCurrentState) {
						// The host answers a latecomer's query with the state, the round, the
						// tickets and the stored seed.
						if (localGamer.IsHost) {
							//We need to syn at least the state and the random seed number to start from the same place
							byte gamerId = (byte)package.Param1;
							SendCurrentState(gamerId);
						}
					}

					else if (package.Flag == PlayerPackage.DescFlag.CurrentState) {
						if (sender.IsHost) SimulateEntireRound(package, idxPlayer);
						//Don't do anything more if this message is not from the host!

					}
					else if (package.Flag == PlayerPackage.DescFlag.Mute) {
						if (!sender.IsLocal) ReceiveMute(package);
					}
				}
			}
		}

		/// <summary>
		/// Host only. It draws a seed between 100 and 987654320, reseeds its own generator and
		/// broadcasts the seed with roundIndex. Other machines return false and wait in
		/// CheckForSeed.
		/// </summary>
		private bool SendRandomSeed()
		{
			LocalNetworkGamer localGamer = LocalGamer;

			if (!localGamer.IsHost) return false;

			int seed = random.Next(100, 987654321);
			random = new Random(seed);
			PlayerPackage package = new PlayerPackage(PlayerPackage.DescFlag.RandomSeed, seed, roundIndex);
			package.WritePackage(packetWriter);
			localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);

			return true;
		}

		private void SendInitialBid(int packedBids)
		{
			if (!IsMultiplayer) return;
			PlayerPackage pack = new PlayerPackage(PlayerPackage.DescFlag.InitialBid, packedBids, -1);
			pack.WritePackage(packetWriter);
			LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
		}

		private void SendHighestBid(int packedBids)
		{
			if (!IsMultiplayer) return;
			PlayerPackage pack = new PlayerPackage(PlayerPackage.DescFlag.HighestBid, packedBids, -1);
			pack.WritePackage(packetWriter);
			LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
		}

		private void SendPlaceFirstBook()
		{
			if (!IsMultiplayer) return;
			LocalNetworkGamer localGamer = LocalGamer;

			PlayerPackage pack;
			// Sent from the last selected card to the first, so the message with Param2 0 arrives
			// last. CheckGameplayData waits for that message before placing the whole book.
			for (int iBook = selectedCards.Count - 1; iBook >= 0; iBook--) {		//I send them in reverse order because the last card placed is pileCards[0]
				pack = new PlayerPackage(PlayerPackage.DescFlag.PlaceFirstBook, GetCardIndex(selectedCards[iBook]), iBook);
				pack.WritePackage(packetWriter);
				localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
			}
		}

		private void SendPlaceCard(Card card)
		{
			if (!IsMultiplayer) return;
			PlayerPackage pack = new PlayerPackage(PlayerPackage.DescFlag.PlaceCard, GetCardIndex(card), -1);
			pack.WritePackage(packetWriter);
			LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
		}

		private void SendAbandoning()
		{
			if (!IsMultiplayer) return;
			LocalNetworkGamer localGamer = LocalGamer;
			
			int idxPlayer = localGamer.Tag != null ? (int)localGamer.Tag : -1;
			int id = localGamer.Id;
			
			PlayerPackage pack = new PlayerPackage(PlayerPackage.DescFlag.Abandoned, idxPlayer, id);
			pack.WritePackage(packetWriter);
			LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
		}

		private void SendPlayWish(bool wantToPlay)
		{
			if (!IsMultiplayer) return;
			LocalNetworkGamer localGamer = LocalGamer;

			PlayerPackage.DescFlag descFlag = wantToPlay ? PlayerPackage.DescFlag.WantToPlay : PlayerPackage.DescFlag.CancelPlay;
			PlayerPackage pack = new PlayerPackage(descFlag, localGamer.Id, 0);

			pack.WritePackage(packetWriter);
			// Only the host hands out tickets, so the wish goes to the host alone.
			localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, networkSession.Host);
		}

		private void SendPlayOrderNumber(byte gamerId, int number)
		{
			if (!IsMultiplayer) return;
			PlayerPackage pack = new PlayerPackage(PlayerPackage.DescFlag.PlayOrderNumber, gamerId, number);
			pack.WritePackage(packetWriter);
			LocalGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
		}

		private void SendQueryCurrentState()
		{
			if (!IsMultiplayer) return;
			LocalNetworkGamer localGamer = LocalGamer;

			PlayerPackage pack = new PlayerPackage(PlayerPackage.DescFlag.QueryCurrentState, localGamer.Id, 0);
			pack.WritePackage(packetWriter);

			NetworkGamer host = networkSession.Host;

			localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, host);
		}

		private void SendCurrentState(byte newGamerId)
		{
			if (!IsMultiplayer) return;
			LocalNetworkGamer localGamer = LocalGamer;
			NetworkGamer newGamer = networkSession.FindGamerById(newGamerId);

			// State, round and tickets, plus the first stored seed message if any, all go in one
			// packet. SimulateEntireRound works out the ticket count from the packet length.
			PlayerPackage pack = new PlayerPackage(PlayerPackage.DescFlag.CurrentState, (int)state, roundIndex);
			pack.WritePackage(packetWriter);

			foreach (Ticket ticket in tickets) {
				pack = new PlayerPackage(PlayerPackage.DescFlag.Ticket, ticket.GamerId, ticket.OrderNumber);
				pack.WritePackage(packetWriter);
			}

			foreach (PlayerPackage package in packages) {
				if (package.Flag == PlayerPackage.DescFlag.RandomSeed) {
					pack = new PlayerPackage(package);
					pack.WritePackage(packetWriter);
					break;
				}
			}

			try {
				localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, newGamer);
			}
			catch (ObjectDisposedException) {   //The player disposed the game before we sent the data
			}
		}

		/// <summary>
		/// Takes the first queued seed, which StartRound has already moved to the front for this
		/// round, and resumes reading after it.
		/// </summary>
		private bool CheckForSeed()
		{
			for (int iPackage = 0; iPackage < packages.Count; iPackage++) {
				if (packages[iPackage].Flag == PlayerPackage.DescFlag.RandomSeed) {
					packages[iPackage].Used = true;
					random = new Random(packages[iPackage].Param1);
					idxNextPackageToUse = iPackage + 1;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Applies queued moves that are unused and belong to the seat whose turn it is, in arrival
		/// order from the reading position.
		/// </summary>
		private void CheckGameplayData()
		{
			for (int iPackage = idxNextPackageToUse; iPackage < packages.Count; iPackage++) {
				PlayerPackage package = packages[iPackage];
				if (package.Used || package.PlayerIndex != crtPlayerIdx) continue;

				if (package.Flag == PlayerPackage.DescFlag.PlaceCard) {
					// The card must be in this seat's hand; an unknown index is dropped.
					Card playedCard = GetCrtPlayerCardByIndex(package.Param1);
					if (playedCard == null) {
						package.Used = true;
						continue;
					}
					PlaceCard(crtPlayerIdx, playedCard, false);
					idxNextPackageToUse = iPackage + 1;
					package.Used = true;
					// The seat changes only when the turn completes, so later cards wait for it.
					break;
				} else if (package.Flag == PlayerPackage.DescFlag.InitialBid) {
					// Bids set the seat's bid display from the packed value and then finish the
					// same way a local bid does.
					CrtPlayer.BidInterface.SetPackedBids(package.Param1);
					FinalizeInitialBid(crtPlayerIdx, false);
					idxNextPackageToUse = iPackage + 1;
					package.Used = true;
				} else if (package.Flag == PlayerPackage.DescFlag.HighestBid) {
					CrtPlayer.BidInterface.SetPackedBids(package.Param1);
					FinalizeHighestBid(crtPlayerIdx, false);
					idxNextPackageToUse = iPackage + 1;
					package.Used = true;
				} else if (package.Flag == PlayerPackage.DescFlag.PlaceFirstBook) {
					// Acts only on the message with Param2 0, which is sent last. It then walks
					// back collecting this seat's earlier first-book cards, skipping repeats,
					// until a different flag appears. With the wrong card count only a debug
					// assertion fires and no book is placed.
					if (package.Param2 == 0) {
						package.Used = true;

						selectedCards.Clear();
						Card firstBookCard = GetCrtPlayerCardByIndex(package.Param1);
						if (firstBookCard != null) selectedCards.Add(firstBookCard);

						int iNextPackage;
						for (iNextPackage = iPackage - 1; iNextPackage >= idxNextPackageToUse; iNextPackage--) {
							package = packages[iNextPackage];
							if (package.Used || package.PlayerIndex != crtPlayerIdx) continue;
							if (package.Flag != PlayerPackage.DescFlag.PlaceFirstBook) break;
							Card nextBookCard = GetCrtPlayerCardByIndex(package.Param1);
							if (nextBookCard != null && selectedCards.FindByValue(nextBookCard) < 0) selectedCards.Add(nextBookCard);
							package.Used = true;
						}
						if (selectedCards.Count != KittyOrSpread.TotalNumKittyCards)
							Debug.Assert(false, string.Format("Wrong number of cards for first book: {0}", selectedCards.Count));
						else
							PlaceFirstBook(crtPlayerIdx, false);
						idxNextPackageToUse = iPackage + 1;
					}
				}
			}
		}

		/// <summary>
		/// Maps a card index from a message to a card, but only when it is in the current seat's
		/// hand; otherwise it returns null.
		/// </summary>
		private Card GetCrtPlayerCardByIndex(int cardIdx)
		{
			if (cardIdx < 0 || cardIdx >= cards.Length) return null;
			Card card = cards[cardIdx];
			Player player = CrtPlayer;
			if (player == null) return null;
			for (int iCard = 0; iCard < player.NumCards; iCard++) {
				if (player.GetCard(iCard) == card) return card;
			}
			return null;
		}

		/// <summary>
		/// Inserts before the first ticket with a larger number, so equal numbers keep arrival
		/// order.
		/// </summary>
		private void InsertTicket(PlayerPackage pp)
		{
			byte gamerId = (byte)pp.Param1;
			int ticketNumber = pp.Param2;

			Ticket ticket = new Ticket(gamerId, ticketNumber);
			LinkedListNode<Ticket> iNode = tickets.First;
			for (; iNode != null; iNode = iNode.Next) {
				if (iNode.Value.OrderNumber > ticketNumber) {
					tickets.AddBefore(iNode, ticket);
					break;
				}
			}
			if (iNode == null)
				tickets.AddLast(ticket);
		}

		/// <summary>
		/// Reads the ticket messages that follow CurrentState in the same packet and stops at the
		/// first other flag. The received state goes into a local variable only.
		/// </summary>
		private void SimulateEntireRound(PlayerPackage pp, int hostIdx)
		{
			State state = (State)pp.Param1;
			roundIndex = pp.Param2;

			simulate = true;
			int numTickets = (packetReader.Length - PlayerPackage.SizeBytes) / PlayerPackage.SizeBytes;
			for (int iTicket = 0; iTicket < numTickets; iTicket++) {
				pp = new PlayerPackage(packetReader, hostIdx);
				if (pp.Flag == PlayerPackage.DescFlag.Ticket) InsertTicket(pp); else break;
			}

			simulate = false;
		}

		public delegate bool GetMutedGamerDelegate(byte gamerId, out bool mutedByHim, out bool mutedByMe);
		/// <summary>
		/// Returns false with both flags cleared for a gamer not in mutedGamers, such as the local
		/// one.
		/// </summary>
		public bool GetMutedGamer(byte gamerId, out bool mutedByHim, out bool mutedByMe)
		{
			int idx = FindMutedGamerIdx(gamerId);
			if (idx < 0) {
				mutedByHim = mutedByMe = false;
				return false;
			}
			MutedGamer mg = mutedGamers[idx];
			mutedByHim = mg.ByHim;
			mutedByMe = mg.ByMe;
			return true;
		}

		public delegate void MuteGamerDelegate(byte gamerId, bool mute);
		/// <summary>
		/// MutedGamer is a struct, so the changed copy is written back. Voice to that gamer is
		/// disabled while either side has muted; the gamer is told with Param2 0 for mute and 1 for
		/// unmute. Exceptions from the session calls are ignored.
		/// </summary>
		public void MuteGamer(byte gamerId, bool mute)
		{
			int idx = FindMutedGamerIdx(gamerId);
			if (idx < 0) return;
			MutedGamer mg = mutedGamers[idx];
			mg.ByMe = mute;
			mutedGamers[idx] = mg;
			try {
				NetworkGamer gamer = networkSession.FindGamerById(gamerId);
				if (!gamer.HasLeftSession) {
					LocalNetworkGamer localGamer = LocalGamer;
					if (mg.ByHim || mg.ByMe)
						localGamer.EnableSendVoice(gamer, false);
					else
						localGamer.EnableSendVoice(gamer, true);

					PlayerPackage pp = new PlayerPackage(PlayerPackage.DescFlag.Mute, localGamer.Id, mute ? 0 : 1);
					pp.WritePackage(packetWriter);
					localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, gamer);
				}
			}
			catch { }

		}

		/// <summary>
		/// Applies the other gamer's choice (Param2 0 means he muted us) and recomputes whether
		/// voice is sent to him.
		/// </summary>
		private void ReceiveMute(PlayerPackage pp)
		{
			byte gamerId = (byte)pp.Param1;
			bool byHim = pp.Param2 == 0;
			int idx = FindMutedGamerIdx(gamerId);
			if (idx < 0) return;
			MutedGamer mg = mutedGamers[idx];
			mg.ByHim = byHim;
			mutedGamers[idx] = mg;
			try {
				NetworkGamer gamer = networkSession.FindGamerById(gamerId);
				if (!gamer.HasLeftSession) {
					LocalNetworkGamer localGamer = LocalGamer;
					if (mg.ByHim || mg.ByMe)
						localGamer.EnableSendVoice(gamer, false);
					else
						localGamer.EnableSendVoice(gamer, true);
				}
			}
			catch { }
		}

		private int FindMutedGamerIdx(byte gamerId)
		{
			for (int i = 0; i < mutedGamers.Count; i++) {
				if (mutedGamers[i].Id == gamerId) return i;
			}
			return -1;
		}

		//AI
		private void AIPlay(bool onTimeExpired)
		{
			// A turn not forced by the timer waits until a second has passed, so moves do not
			// appear instantly. Only timer-forced moves on the local seat are sent; AI seats are
			// worked out on every machine from the same hands.
			if (!onTimeExpired && timeGoToNext > TimeLimitPerPlayer - 1) return;

			int playerIdx = crtPlayerIdx;
			bool send = onTimeExpired;

			if (playPhase == PlayPhase.Bidding) {
				AIChooseInitialBid(playerIdx);
				FinalizeInitialBid(playerIdx, send);
			} else if (playPhase == PlayPhase.HighestBidder) {
				AIChooseTrumpOrDir(playerIdx);
				// After a forced highest bid, the seat gets 2 more seconds. When they run out, the
				// timer forces the first-book discard through this same method.
				if (onTimeExpired) {
					SelectDeselectUsingController(true);
					FinalizeHighestBid(playerIdx, send);
					SelectDeselectUsingController(false);
					timeGoToNext = 2;
				} else
					FinalizeHighestBid(playerIdx, send);
			} else if (playPhase == PlayPhase.FirstBook) {
				// The first book also waits five seconds and until all kitty cards have reached
				// the hand.
				if (timeGoToNext > TimeLimitPerPlayer-5 || !players[playerIdx].AllCardsAdded()) return;
				 
				//Choose num books cards for first book
				AISelectForFirstBook(playerIdx);
				PlaceFirstBook(playerIdx, send);

			} else {	//Main phase
				Card card = AIChoosePlaceCard(playerIdx);
				if (card != null) PlaceCard(playerIdx, card, send);
			}
		}

		/// <summary>
		/// Bids the AI estimate when it reaches the minimum allowed. A lower book, or the same book
		/// with a direction earlier in BidType order, passes. A weak hand passes unless the bid is
		/// mandatory, in which case it takes the minimum book.
		/// </summary>
		private void AIChooseInitialBid(int aiPlayerIdx)
		{
			Player aiPlayer = players[aiPlayerIdx];
			AIHandProperties aiProp = new AIHandProperties(aiPlayerIdx, aiPlayer);

			BidInterface bidIntf = aiPlayer.BidInterface;
			BidType nextBidType, nextDirType;
			bidIntf.GetMinNextBidFirst(out nextBidType, out nextDirType);

			BidType bookBid, dirBid;
			CardSuit trumpSuit;
			bool makingBid = aiProp.NewComputeBid(out bookBid, out dirBid, out trumpSuit);

			if (trumpSuit == CardSuit.None) dirBid = BidType.DirNoTrump;

			if (makingBid) {
				if (bookBid < nextBidType || (bookBid == nextBidType && dirBid < nextDirType))
					bidIntf.SetBids(BidType.None, BidType.Pass);
				else
					bidIntf.SetBids(bookBid, dirBid);
			} else {
				if (bidIntf.MandatoryBid)
					bidIntf.SetBids(nextBidType, dirBid);
				else
					bidIntf.SetBids(BidType.None, BidType.Pass);
			}
		}

		/// <summary>
		/// Keeps the book already bid and re-estimates only the direction and trump. Trump BidTypes
		/// are reached by offsetting TrumpDiamond by the suit index.
		/// </summary>
		private void AIChooseTrumpOrDir(int aiPlayerIdx)
		{
			Player aiPlayer = players[aiPlayerIdx];
			AIHandProperties aiProp = new AIHandProperties(aiPlayerIdx, aiPlayer);
			BidType nextBookBid, nextDirBid, dirBid;
			CardSuit trumpSuit;
			aiProp.NewComputeBid(out nextBookBid, out dirBid, out trumpSuit);

			BidInterface bidIntf = aiPlayer.BidInterface;
			bidIntf.GetBids(out nextBookBid, out nextDirBid);
			if (nextDirBid == BidType.DirNoTrump)
				bidIntf.SetBids(nextBookBid, dirBid);
			else
				bidIntf.SetBids(nextBookBid, dirBid, (BidType)((int)BidType.TrumpDiamond + (int)trumpSuit));
		}

		private void AISelectForFirstBook(int aiPlayerIdx)
		{
			Player aiPlayer = players[aiPlayerIdx];
			BidInterface bidIntf = GetHighestBidding();
			BidType dirBid = bidIntf.GetBidDir();
			CardSuit trumpSuit = bidIntf.GetBidTrumpSuit();

			AIHandProperties aiProp = new AIHandProperties(aiPlayerIdx, aiPlayer);

			selectedCards.Clear();
			aiProp.GetDumpCards(dirBid, trumpSuit, selectedCards, KittyOrSpread.TotalNumKittyCards);
		}

		/// <summary>
		/// Tries to win the trick with GetBetterCard and falls back to GetWeakestCard when it
		/// returns null.
		/// </summary>
		private Card AIChoosePlaceCard(int aiPlayerIdx)
		{
			Card cardChoosen = null;

			Player aiPlayer = players[aiPlayerIdx];
			AIHandProperties aiProp = new AIHandProperties(aiPlayerIdx, aiPlayer);
			aiProp.SetPlayersIndices(GetTeamMatePlayerIndex(aiPlayerIdx), wonBidPlayerIdx);

			BidInterface bidIntf = GetHighestBidding();
			BidType dirBid = bidIntf.GetBidDir();
			CardSuit trumpSuit = bidIntf.GetBidTrumpSuit();
			
			CardSuit followSuit = kittyOrSpread.GetFollowSuit(trumpSuit);

			int bestCardPlayerIdx;
			Card bestCard = kittyOrSpread.ComputeHighestCard(bidIntf, out bestCardPlayerIdx);
			cardChoosen = aiProp.GetBetterCard(bestCard, bestCardPlayerIdx, dirBid, followSuit, trumpSuit, playedValues);

			if (cardChoosen == null) {
				cardChoosen = aiProp.GetWeakestCard(dirBid, followSuit, trumpSuit);				
			}

			return cardChoosen;
		}
#endregion

		#region Tick and Draw

		/// <summary>  When this function is called, the screen manager should be already updated  </summary>
		/// <param name="dt">   Deltatime  </param>
		public bool Update(float dt)
		{
			bool stayAlive = true;
			ReceiveNetworkData();

			//Game logic
			if (state == State.QueryState) {
				//Wait
			} else if (state == State.Preparing) {
				// Play starts when every gamer in the session, or every non-spectating gamer,
				// holds a ticket.
				if (tickets.Count == networkSession.AllGamers.Count)
					StartRound(true);
				else {
					//We still start when we have the tickets from all the PLAYING players (avoid spectators)
					int numPlaying = 0;
					foreach (NetworkGamer gamer in networkSession.AllGamers) {
						if (!IsSpectator(gamer)) numPlaying++;
					}
					if (tickets.Count == numPlaying)
						StartRound(true);
				}
			} else if (state == State.Syncing) {
				bool startRound = false;

				// The host starts dealing as soon as it sends the seed; other machines start once
				// the seed message is queued. Offline the deal starts at once.
				if (IsMultiplayer) {   //to agree about the game phase
					if (SendRandomSeed()) {
						startRound = true;
					} else {
						if (CheckForSeed())
							startRound = true;
					}
				} else startRound = true;

				if (startRound) {
					state = State.Serving;
					PrepareDeal();
				}

			} else if (state == State.Serving) {
				if (UpdateDeal(dt)) {
					state = State.Playing;
					StartTurn(true, -1);
				}
			} else if (state == State.Playing) {
				if (timeGoToNext > 0) {
					timeGoToNext -= dt;
					// When a local seat runs out of time, the AI moves for it and the move is
					// broadcast.
					if (timeGoToNext <= 0) {
						if (IsCrtPlayerLocal) {
							AIPlay(true);	//AI takes charge when time expires
						}
					}
				}
				if (crtTransitionTime > 0) {
					crtTransitionTime -= dt;
					if (crtTransitionTime <= 0) {
						CompleteEndTurn();
					}
				} else {
					// Once the pause is over, a remote human's moves come from the message queue.
					// An AI or abandoned seat, or any non-local seat offline, is played here by
					// the AI.
					if (!IsCrtPlayerLocal) {
						if (IsMultiplayer && CrtPlayer.Gamer != null) {   //Multiplayer, player is real human (which is not abandoned) 
							CheckGameplayData();
						} else {
							AIPlay(false);     //Not in multiplayer or abandoned player, we need AI to play for him
						}
					}
				}

			} else if (state == State.RoundOver) {
				if (winningAnim != null) {
					// The animation decides whether the game is over. Otherwise RoundEndingTime
					// runs down, and then the round index advances and the next round starts.
					if (!winningAnim.Update(dt)) {							//winning anmiation ends
						if (winningAnim.IsGameOver) {
							winningAnim.GetGameWinners(out prevGameWinner1, out prevGameWinner2);
							timeGoToNext = GameEndingTime;
							state = State.GameOver;
						} else {
							timeGoToNext = RoundEndingTime;
						}
						winningAnim.Dispose();
						winningAnim = null;
					}
				} else {
					timeGoToNext -= dt;
					if (timeGoToNext <= 0) {
						roundIndex++;
						StartRound(false);
					}
				}

			} else if (state == State.GameOver) {
				if (timeGoToNext > 0) {
					timeGoToNext -= dt;

					//Start entire game again
					if (timeGoToNext <= 0) {
						// In a tournament the winners are reported (the first remaining seat
						// stands in when none were recorded) and Update returns false. With fewer
						// than two gamers it also returns false; otherwise the table goes back to
						// Preparing for a new game.
						if (IsMultiplayer) {
							if (TournamentComponent.IsTournamentOn) {
								if (prevGameWinner1 == null) {
									foreach (Player player in players) {
										if (!player.Abandoned) { 
											prevGameWinner1 = player; break; 
										}
									}
								}
								if (prevGameWinner1 != null) {
									string winner1 = prevGameWinner1.Gamertag;
									string winner2 = prevGameWinner2 != null ? prevGameWinner2.Gamertag : null;
									string localUser = localPlayer != null ? localPlayer.Gamertag : null;
									TournamentComponent.SetTournamentGameResult(winner1, winner2, localUser);
								}
								stayAlive = false;
							}
							else if (networkSession.AllGamers.Count < 2) {
								//Last remaining player(s), we shut down
								stayAlive = false;
							}
							else {
								//Restart a new game
								if (localPlayer != null) localPlayer = null;
								roundIndex++;
								state = State.Preparing;
							}

						} else {
							//Restart a new game							
							roundIndex++;
							StartRound(true);
						}
					}
				}
			}

			//Update all
			stockDeck.Update(dt);
			// Every card animates each frame, whatever the state.
			foreach (Card card in cards) {
				card.Update(dt);
			}
			return stayAlive;
		}

		/// <summary>  When this function is here is called, the screen manager should be already updated  </summary>
		/// <param name="gameTime">   Game time  </param>
		public void Draw(IGraphicsAccess ga, GameTime gameTime)
		{
			float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

			Useful.BeginSpriteDraw(ga);

			for (int iPlayer = 0; iPlayer < players.Count; iPlayer++)
				players[iPlayer].DrawSprites(ga, iPlayer == crtPlayerIdx);

			Useful.EndSpriteDraw(ga);


			//Render Cards (use "renderCards" to order from back to Front)
			Array.Sort(renderCards);

			//Move selected card front to the front
			Card selCard = CrtPlayer != null ? CrtPlayer.GetCard(crtCardIdx) : null;
			
			foreach (Card card in renderCards) {
				if (card.IndexRender <= 0) break;
				// Only the controller-highlighted card receives the frame time; the others get -1.
				if (card != selCard) card.SendToDraw(dynRenderer, -1); else card.SendToDraw(dynRenderer, dt);
			}
			dynRenderer.Draw(ga, AssetsLibrary.Textures.Cards);

			Useful.BeginSpriteDraw(ga);

			Color colorPrint = GameScreen.EntryColor;

			//Other stuff
			if (renegeMsgDisplayTime >= 0) {
				renegeMsgDisplayTime -= dt;
				Useful.DrawStringCentered(ga, Resources.Renege, ga.GameFont, Resolution.VirtWidthOver2, Resolution.VirtHeightOver2, 1, colorPrint);
			}

			//Timer
			if (CrtPlayer != null) {
				// The turn timer is shown as whole seconds, for example 0:07 for 7.9 seconds left.
				int secsLeft = (int)timeGoToNext;
				Vector2 timerPos = CrtPlayer.GetTimerPos();
				Useful.DrawStringCentered(ga, string.Format("0:{0:00}", secsLeft), ga.MainFont, timerPos, 0.6f, colorPrint);
			}

			//Draw player bidding at last (after in some cases draw an animation!?)
			for (int iPlayer = 0; iPlayer < players.Count; iPlayer++)
				players[iPlayer].DrawBidInterface(ga);

			if (state == State.RoundOver) {
				if (winningAnim != null)
					winningAnim.Draw(ga);
				else {
					Useful.DrawStringCentered(ga, Resources.RoundOver, ga.GameFont, Resolution.VirtWidthOver2, Resolution.VirtHeightOver2, 1, colorPrint);
				}
			} else if (state == State.GameOver) {
				Useful.DrawStringCentered(ga, Resources.GameOver, ga.GameFont, Resolution.VirtWidthOver2, Resolution.VirtHeightOver2, 1, colorPrint);
			}

			Useful.EndSpriteDraw(ga);
		}
		#endregion

	}
}
