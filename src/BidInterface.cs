/*
 * Lays out, draws and hit-tests a rotatable panel of bid buttons, and holds one player's book,
 * direction and trump-suit bid. The owner picks the screen with SetBidMode and the current highest
 * bid with SetCurrentMaxBids. IsBttnEnabled then gates each button from those limits and the
 * choices made so far, and MouseOverEx, NextButton, PrevButton, PressButton and Draw all consult
 * it. Button centres come from GetBttnPos in a local frame turned by the normal vector, and sprite
 * areas come from GetBttnRectangle on one shared texture. Most range checks depend on BidType
 * order: books, then directions, then trump suits, then Bid and Pass.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
	// rectangle that represents a bid interface, which is a grid of buttons and a stack of already bid bids
	// for games like Bid Whist, tones, ...
	// knows how to get arranged given the direction of text
	// mouse over knowledge and button interactivity
	// incremental bid support
	internal sealed class BidInterface
	{
		public bool HasBidded { get { return dirBid != BidType.None; } }
		public bool HasPassed { get { return dirBid == BidType.Pass; } }
		/// <summary>
		/// Returns the raw BidType value of the book bid, not its offset from BookThree.
		/// </summary>
		public int NumBooksBidded { get { return (int)bookBid; } }
		/// <summary>
		/// Set by SetCurrentMaxBids when the last bidder faces no standing bid. Only Reset clears
		/// it, and while it is set the Pass button is disabled.
		/// </summary>
		public bool MandatoryBid { get { return mandatoryBid; } }

		/// <summary>
		/// Local-frame distances between button centres: Spacing is for narrow buttons, SpacingBig
		/// for the wide direction buttons.
		/// </summary>
		private const float Spacing = 60;
		private const float SpacingBig = 120;
		/// <summary>
		/// Sprite sizes on the shared texture: UDim and UDimBig are the narrow and wide widths,
		/// VDim is the height and the row step, both on the sheet and on screen.
		/// </summary>
		private const int UDim = 48;
		private const int UDimBig = 120;
		private const int VDim = 48;

		float x, y; // screen position of middle of interface
		float angleRadians; // orientation, counter clock wise 
		Vector2 norm; // normal vector from angleRadians
		/// <summary>
		/// With 1 the local x offsets are used as they are. With -1 they are mirrored, so a flipped
		/// panel keeps its left-to-right order while its sprites stay upright.
		/// </summary>
		float signReverse; // to deal with 180 orientation
		BidMode mode;

		// bids
		BidType bookBid;
		BidType dirBid;
		BidType suitBid;

		// bid restrictions
		BidType crtMaxBookBid;
		/// <summary>
		/// Together with crtMaxBookBid, this is the highest bid already standing. IsBttnEnabled
		/// blocks anything not above it.
		/// </summary>
		BidType crtMaxDirBid;

		// mouse over support
		BidType overBttn;

		// passing
		bool mandatoryBid;

		/// <summary>
		/// No greys out the button and ignores it, Draw paints it normally but takes no input, and
		/// Interact allows hover, keyboard focus and press.
		/// </summary>
		private enum BttnEnabled { No, Draw, Interact };

		public BidInterface(float xScreen, float yScreen, float angDeg)
		{
			x = xScreen;
			y = yScreen;
			angleRadians = MathHelper.ToRadians(angDeg);
			norm = new Vector2((float)Math.Cos(angleRadians), (float)Math.Sin(angleRadians));
			// The norm is taken before angleRadians is zeroed, so placement still follows the real
			// angle. For 180 degrees, norm is (-1,0) and signReverse is -1: a local x of 60
			// becomes -60 and then lands at this.x + 60, while rows step up the screen instead of
			// down.
			if (angDeg > 90)
			{
				angleRadians = 0;
				signReverse = -1;
			}
			else signReverse = 1;

			Reset();
		}

		public void Reset()
		{
			mode = BidMode.None;
			dirBid = suitBid = bookBid = BidType.None;
			crtMaxDirBid = crtMaxBookBid = BidType.None;
			mandatoryBid = false;
		}

		// mode of display and input
		public void SetBidMode(BidMode mode) { this.mode = mode; }

		// restrictions in UI
		public void SetCurrentMaxBids(BidType crtMaxBookBid, BidType crtMaxDirBid, bool lastBidder)
		{
			// With no standing bid both limits are cleared, so every book is open. If this player
			// is the last to bid, they must bid and cannot pass.
			if (crtMaxBookBid == BidType.None)
			{
				this.crtMaxBookBid = this.crtMaxDirBid = BidType.None;
				if (lastBidder)
					mandatoryBid = true;
			}
			else
			{
				this.crtMaxBookBid = crtMaxBookBid;
				this.crtMaxDirBid = crtMaxDirBid;
			}
		}

		public void GetBids(out BidType bookBid, out BidType dirBid)
		{
			bookBid = this.bookBid; dirBid = this.dirBid;
		}

		public void GetBids(out BidType bookBid, out BidType dirBid, out BidType suitBid)
		{
			bookBid = this.bookBid; dirBid = this.dirBid; suitBid = this.suitBid;
		}

		public BidType GetBidDir()
		{
			return (dirBid);
		}

		public BidType GetBidSuit()
		{
			return (suitBid);
		}

		public CardSuit GetBidTrumpSuit()
		{
			if (suitBid == BidType.None)
				return CardSuit.None;
			// Assumes the CardSuit values follow the trump buttons in the same order, starting at
			// zero for TrumpDiamond.
			return (CardSuit)((int)suitBid - (int)BidType.TrumpDiamond);
		}

		public void SetBids(BidType bookBid, BidType dirBid)
		{ this.bookBid = bookBid; this.dirBid = dirBid; }

		public void SetBids(BidType bookBid, BidType dirBid, BidType suitBid)
		{ this.bookBid = bookBid; this.dirBid = dirBid; this.suitBid = suitBid; }

		public int GetPackedBids()
		{
			// Each field gets 8 bits, with the book above bit 16. For example, raw values 2, 9 and
			// 0 pack to 0x020900.
			return ((int)bookBid << 16) | ((int)dirBid << 8) | (int)suitBid;
		}

		public void SetPackedBids(int pack)
		{
			// The book takes every bit above 16 unmasked, and the other two are masked back to one
			// byte each.
			bookBid = (BidType)(pack >> 16);
			dirBid = (BidType)((pack >> 8) & 0xFF);
			suitBid = (BidType)(pack & 0xFF);
		}

		/// <summary>
		/// Starts from the standing bid, so the result is the lowest bid this player could legally
		/// make.
		/// </summary>
		public void GetMinNextBidFirst(out BidType minBookBid, out BidType minDirBid)
		{
			minBookBid = crtMaxBookBid;
			minDirBid = crtMaxDirBid;
			GetMinNextBid(ref minBookBid, ref minDirBid);
		}

		public void GetMinNextBid(ref BidType inOutBookBid, ref BidType inOutDirBid)
		{
			// The sequence runs through the directions within a book, then moves up a book.
			// Nothing at all gives BookThree Uptown, BookFour Downtown gives BookFour NoTrump, and
			// BookFour NoTrump gives BookFive Uptown. NoTrump at BookSeven has no higher bid, so
			// it returns Pass.
			if (inOutBookBid == BidType.None)
			{
				inOutBookBid = BidType.BookThree;
				inOutDirBid = BidType.DirUptown;
			}
			else
			{
				if (inOutDirBid == BidType.DirNoTrump)
				{
					if (inOutBookBid == BidType.BookSeven) // consider "pass"
					{
						inOutBookBid = BidType.None; inOutDirBid = BidType.Pass;
					}
					else
					{
						inOutBookBid = (BidType)((int)inOutBookBid + 1);
						inOutDirBid = BidType.DirUptown;
					}
				}
				else
				{
					inOutDirBid = (BidType)((int)inOutDirBid + 1);
				}
			}
		}

		public bool MouseOver(Vector2 mScreen) { return (MouseOverEx(mScreen) != BidType.None); }

		private BidType MouseOverEx(Vector2 mScreen)
		{
			// The hover state is cleared on every call, so moving off all buttons also clears the
			// keyboard focus.
			overBttn = BidType.None;

			int idx, maxIdx;
			if (mode == BidMode.SelectBookAndDir)
			{
				idx = 0; maxIdx = 3;
			} else if (mode == BidMode.SelectTrumpSuit)
			{
				idx = 3; maxIdx = 4;
			} else if (mode == BidMode.SelectDirection)
			{
				idx = 4; maxIdx = 5;
			}
			else return (overBttn);

			// Groups 0 to 2 are books, directions with NoTrump, and Bid/Pass. Group 3 is trump
			// suits and group 4 is Uptown/Downtown only. The mode picks which groups take part.
			for (; idx < maxIdx; idx++)
			{
				int bidIdx, bidIdxMax;
				if (idx == 0) { bidIdx = (int)BidType.BookThree; bidIdxMax = (int)BidType.BookSeven; }
				else if (idx == 1) { bidIdx = (int)BidType.DirUptown; bidIdxMax = (int)BidType.DirNoTrump; }
				else if (idx == 2) { bidIdx = (int)BidType.Bid; bidIdxMax = (int)BidType.Pass; }
				else if (idx == 3) { bidIdx = (int)BidType.TrumpDiamond; bidIdxMax = (int)BidType.TrumpSpade; }
				else { bidIdx = (int)BidType.DirUptown; bidIdxMax = (int)BidType.DirDowntown; }
				for (; bidIdx <= bidIdxMax; bidIdx++)
				{
					BidType bidButton = (BidType)bidIdx;
					if (IsBttnEnabled(bidButton) != BttnEnabled.Interact)
						continue;
					Vector2 bttnPos = GetBttnPos(bidButton);
					Rectangle r = GetBttnRectangle(bidButton);
					Vector2 halfWH = new Vector2(r.Width * 0.5f, r.Height * 0.5f);
					Vector2 diff = new Vector2(mScreen.X - bttnPos.X, mScreen.Y - bttnPos.Y);
					// Projecting the mouse offset onto the normal and its perpendicular gives
					// coordinates in the button's rotated frame, so a plain half-width and
					// half-height test works at any angle.
					float dotProd = Useful.DotProd2D(diff.X, diff.Y, norm.X, norm.Y);
					if (dotProd > halfWH.X || dotProd < -halfWH.X)
						continue;
					float crossProd = Useful.CrossProd2D(diff.X, diff.Y, norm.X, norm.Y);
					if (crossProd > halfWH.Y || crossProd < -halfWH.Y)
						continue;

					overBttn = bidButton;
					return (bidButton);
				}
			}

			return (overBttn);
		}

		public BidType NextButton(bool reset)
		{
			if (mode == BidMode.SelectBookAndDir)
			{
				// Starting at Pass makes the first step wrap to BookThree. The loop then skips
				// each button that is not interactive.
				if (reset || overBttn == BidType.None)
					overBttn = BidType.Pass;
				do
				{
					if (overBttn == BidType.BookSeven)
						overBttn = BidType.DirUptown;
					else if (overBttn == BidType.DirNoTrump)
						overBttn = BidType.Bid;
					else if (overBttn == BidType.Pass)
						overBttn = BidType.BookThree;
					else
						overBttn = (BidType)((int)overBttn + 1);
				} while (IsBttnEnabled(overBttn) != BttnEnabled.Interact);
			}
			else if (mode == BidMode.SelectTrumpSuit)
			{
				if (reset)
					overBttn = BidType.TrumpDiamond;
				else
				{
					if (overBttn == BidType.TrumpSpade)
						overBttn = BidType.TrumpDiamond;
					else
						overBttn = (BidType)((int)overBttn + 1);
				}
			}
			else if (mode == BidMode.SelectDirection)
			{
				if (reset)
					overBttn = BidType.DirUptown;
				else
					overBttn = overBttn == BidType.DirUptown ? BidType.DirDowntown : BidType.DirUptown;
			}

			return (overBttn);
		}

		public BidType PrevButton()
		{
			if (mode == BidMode.SelectBookAndDir)
			{
				do
				{
					// The <= test also catches None, so stepping back with no focus wraps to Pass.
					if (overBttn <= BidType.BookThree)
						overBttn = BidType.Pass;
					else if (overBttn == BidType.DirUptown)
						overBttn = BidType.BookSeven;
					else if (overBttn == BidType.Bid)
						overBttn = BidType.DirNoTrump;
					else
						overBttn = (BidType)((int)overBttn - 1);
				} while (IsBttnEnabled(overBttn) != BttnEnabled.Interact);
			}
			else if (mode == BidMode.SelectTrumpSuit)
			{
				if (overBttn == BidType.TrumpDiamond)
					overBttn = BidType.TrumpSpade;
				else
					overBttn = (BidType)((int)overBttn - 1);
			}
			else if (mode == BidMode.SelectDirection)
			{
				overBttn = overBttn == BidType.DirUptown ? BidType.DirDowntown : BidType.DirUptown;
			}

			return (overBttn);
		}

		public void ResetOverButton()
		{
			overBttn = BidType.None;
		}

		public bool PressButton(Vector2 mScreen)
		{
			BidType bttn = MouseOverEx(mScreen);
			return PressButton(bttn);
		}

		public bool PressButton() { return PressButton(overBttn); }

		private bool PressButton(BidType bidButton)
		{
			if (mode == BidMode.SelectBookAndDir && bidButton != BidType.None)
			{
				if (bidButton <= BidType.BookSeven)
				{
					// Pressing the chosen book again clears both book and direction.
					if (bookBid == bidButton)
					{ bookBid = BidType.None; dirBid = BidType.None; }
					else
					{
						bookBid = bidButton;
						// When the book changes, a direction that is no longer above the standing
						// bid at the new book is dropped. For example, against Five Downtown, Six
						// Uptown becomes Five with no direction.
						if (dirBid != BidType.None)
							if (IsBttnEnabled(dirBid) != BttnEnabled.Interact)
								dirBid = BidType.None;
					}
				}
				else if (bidButton <= BidType.DirNoTrump)
				{
					if (dirBid == bidButton)
						dirBid = BidType.None;
					else
						dirBid = bidButton;
				}
				else
				{
					// Bid and Pass return true to commit. Pass also clears the book, so HasPassed
					// and HasBidded both become true.
					if (bidButton == BidType.Bid)
						return (true);
					else if (bidButton == BidType.Pass)
					{ bookBid = BidType.None; dirBid = BidType.Pass; return (true); }
				}
			}
			else if (mode == BidMode.SelectTrumpSuit)
			{
				if (bidButton >= BidType.TrumpDiamond && bidButton <= BidType.TrumpSpade)
				{ suitBid = bidButton; return (true); }
			}
			else if (mode == BidMode.SelectDirection)
			{
				if (bidButton == BidType.DirUptown || bidButton == BidType.DirDowntown)
				{ dirBid = bidButton; return (true); }
			}

			return (false);
		}

		public void Draw(IGraphicsAccess ga, Player player)
		{
			Texture2D tex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.BidButtons);
			if (mode == BidMode.CurrentBid)
			{
				DrawCurrent(ga, tex, player);

				return;
			}

			int idx, maxIdx;
			if (mode == BidMode.SelectBookAndDir)
			{
				idx = 0; maxIdx = 3;
			}
			else if (mode == BidMode.SelectTrumpSuit)
			{
				DrawCurrent(ga, tex, player);
				idx = 3; maxIdx = 4;
			}
			else if (mode == BidMode.SelectDirection)
			{
				DrawCurrent(ga, tex, player);
				idx = 4; maxIdx = 5;
			}
			else
			{
				idx = maxIdx = 0;
			}

			for (; idx < maxIdx; idx++)
			{
				int bidIdx, bidIdxMax;
				BidType bidToTest;
				if (idx == 0) { bidIdx = (int)BidType.BookThree; bidIdxMax = (int)BidType.BookSeven; bidToTest = bookBid; }
				else if (idx == 1) { bidIdx = (int)BidType.DirUptown; bidIdxMax = (int)BidType.DirNoTrump; bidToTest = dirBid; }
				else
				{
					if (idx == 2) { bidIdx = (int)BidType.Bid; bidIdxMax = (int)BidType.Pass; }
					else if (idx == 3) { bidIdx = (int)BidType.TrumpDiamond; bidIdxMax = (int)BidType.TrumpSpade; }
					else { bidIdx = (int)BidType.DirUptown; bidIdxMax = (int)BidType.DirDowntown; }
					bidToTest = BidType.None;
				}
				for (; bidIdx <= bidIdxMax; bidIdx++)
				{
					BidType bidButton = (BidType)bidIdx;
					Vector2 bttnPos = GetBttnPos(bidButton);
					Rectangle r = GetBttnRectangle(bidButton);
					Color col;
					// A chosen book or direction is orange, the hovered button is yellow, and a
					// disabled button is drawn dark and translucent.
					if (IsBttnEnabled(bidButton) != BttnEnabled.No)
					{
						if (bidButton == bidToTest)
							col = new Color(255, 200, 50);
						else if (bidButton == overBttn)
							col = new Color(255, 255, 100);
						else
							col = Color.White;
					}
					else
					{
						col = new Color(0, 100, 100, 100);
					}

					ga.SpriteBatch.Draw(tex, bttnPos, r, col,
						angleRadians, new Vector2(r.Width / 2, r.Height / 2),
						1.0f, SpriteEffects.None, 0.0f);
				}
			}
		}

		private void DrawCurrent(IGraphicsAccess ga, Texture2D tex, Player player)
		{
			float scale = 0.67f;
			Vector2 bidStackPos = player.GetTagAndBidPos(false);
			// A pass is shown as the Pass sprite alone at the player's bid position.
			if (dirBid == BidType.Pass)
			{
				Rectangle r = GetBttnRectangle(BidType.Pass);
				ga.SpriteBatch.Draw(tex, bidStackPos, r, Color.White,
					angleRadians, new Vector2(r.Width / 2, r.Height / 2), scale,
					SpriteEffects.None, 0.0f);
				return;
			}

			Rectangle[] rs = new Rectangle[3];
			// numBttn is the index of the last sprite: 1 for book and direction, or 2 when a suit
			// follows.
			int numBttn = 1;
			rs[0] = GetBttnRectangle(bookBid);
			rs[1] = GetBttnRectangle(dirBid);
			float totalWid = 90f;
			if (suitBid != BidType.None) // card height / 2
			{
				numBttn = 2;
				rs[2] = GetBttnRectangle(suitBid);
				totalWid += 90f;
			}
			totalWid *= scale;
			float bttnWid = (totalWid) / numBttn;
			// Centres are bttnWid apart and the row is centred on the player's position. For book
			// and direction: totalWid is 60.3 and startWid is 60.3 + 0.67*(48+120)/2 = 116.58. The
			// direction is drawn at (116.58 - 80.4)/2 = 18.09 along the normal, and the book 60.3
			// before it.
			float startWid = totalWid + scale * (rs[0].Width + rs[numBttn].Width) / 2;
			bidStackPos += signReverse * norm * ((startWid - scale * rs[numBttn].Width) / 2);

			for (; numBttn >= 0; numBttn--)
			{
				Rectangle r = rs[numBttn];

				ga.SpriteBatch.Draw(tex, bidStackPos, r, Color.White,
					angleRadians, new Vector2(r.Width / 2, r.Height / 2), scale,
					SpriteEffects.None, 0.0f);
				bidStackPos -= signReverse * norm * bttnWid;
			}
		}

		private Vector2 GetBttnPos(BidType bidButton)
		{
			float x, y;
			float pitch = 0.0f;
			int idx;
			if (bidButton <= BidType.BookSeven)
			{
				idx = (int)bidButton - (int)BidType.BookThree;
				// Local layout: five books on row 0 at -120 to 120. When books are shown,
				// directions sit on row VDim at -120, 0 and 120; otherwise they sit on row 0 at
				// -60 and 60. Trumps are at -90 to 90, and Bid/Pass at ±60 on row 2*VDim.
				x = (idx - 2) * Spacing; y = pitch;
			}
			else if (bidButton <= BidType.DirNoTrump)
			{
				idx = (int)bidButton - (int)BidType.DirUptown; int numPerRow;
				if (mode == BidMode.SelectBookAndDir)
				{
					numPerRow = 3; y = VDim + pitch;
				}
				else
				{
					numPerRow = 2; y = pitch;
				}
				x = (idx - (numPerRow - 1) * 0.5f) * SpacingBig;
			}
			else if (bidButton <= BidType.TrumpSpade)
			{
				idx = bidButton - BidType.TrumpDiamond;
				x = (idx - 1.5f) * Spacing; y = pitch;
			}
			else
			{
				x = bidButton == BidType.Bid ? -Spacing : Spacing;
				y = VDim * 2 + pitch;
			}
			x *= signReverse;

			// Rotates the local (x, y) by the normal: x runs along norm and y along its
			// perpendicular (-norm.Y, norm.X).
			return (new Vector2(this.x + norm.X * x - norm.Y * y, this.y + norm.Y * x + norm.X * y));
		}

		private Rectangle GetBttnRectangle(BidType bidButton)
		{
			int uIdx;
			// Sheet rows: books and trumps use narrow cells on rows 0 and 1. Uptown/Downtown,
			// NoTrump and Bid/Pass use wide cells on rows 2, 3 and 4.
			if (bidButton <= BidType.BookSeven)
			{
				uIdx = (int)bidButton - (int)BidType.BookThree;
				return (new Rectangle(UDim * uIdx, 0, UDim, VDim));
			}
			else if (bidButton <= BidType.DirDowntown)
			{
				uIdx = (int)bidButton - (int)BidType.DirUptown;
				return (new Rectangle(UDimBig * uIdx, VDim * 2, UDimBig, VDim));
			}
			else if (bidButton == BidType.DirNoTrump)
			{
				return (new Rectangle(0, VDim * 3, UDimBig, VDim));
			}
			else if (bidButton <= BidType.TrumpSpade)
			{
				uIdx = (int)bidButton - (int)BidType.TrumpDiamond;
				return (new Rectangle(UDim * uIdx, VDim, UDim, VDim));
			}
			else
			{
				int u = (bidButton == BidType.Bid) ? 0 : UDimBig;
				return (new Rectangle(u, VDim * 4, UDimBig, VDim));
			}
		}

		private BttnEnabled IsBttnEnabled(BidType bidButton)
		{
			if (mode == BidMode.SelectBookAndDir)
			{
				if (bidButton <= BidType.BookSeven) // # of books
				{
					// A book below the standing one is closed. The same book stays open only while
					// the standing direction is below NoTrump, so a higher direction still exists.
					if (bidButton < crtMaxBookBid)
						return (BttnEnabled.No);
					else if (bidButton == crtMaxBookBid)
					{
						if (crtMaxDirBid < BidType.DirNoTrump)
							return (BttnEnabled.Interact);
						else return (BttnEnabled.No);
					}
					else
						return (BttnEnabled.Interact);
				}
				else if (bidButton <= BidType.DirNoTrump) // direction
				{
					// Directions stay locked until a book is chosen. At the standing book, only
					// directions above the standing one are open.
					if (bookBid == BidType.None)
						return (BttnEnabled.No);
					else
					{
						if (bookBid == crtMaxBookBid)
						{
							if (bidButton <= crtMaxDirBid)
								return (BttnEnabled.No);
							else
								return (BttnEnabled.Interact);
						}
						else
							return (BttnEnabled.Interact);
					}
				}
				else // do it
				{
					if (bidButton == BidType.Bid) // if both bids are there, "Bid" is active
						return (bookBid != BidType.None && dirBid != BidType.None ? BttnEnabled.Interact : BttnEnabled.No);
					else if (bidButton == BidType.Pass) // if mandatory bid is hit, "Pass" is disabled
						return (mandatoryBid ? BttnEnabled.No : BttnEnabled.Interact);
					else
						return (BttnEnabled.Interact);
				}
			}
			else if (mode == BidMode.SelectDirection)
			{
				// In the direction and trump modes, buttons outside the active set stay visible
				// but inert.
				if (bidButton == BidType.DirUptown || bidButton == BidType.DirDowntown)
					return (BttnEnabled.Interact);
				else return (BttnEnabled.Draw);
			}
			else if (mode == BidMode.SelectTrumpSuit)
			{
				if (bidButton >= BidType.TrumpDiamond && bidButton <= BidType.TrumpSpade)
					return (BttnEnabled.Interact);
				else return (BttnEnabled.Draw);
			}

			return (BttnEnabled.No);
		}
	}
}
