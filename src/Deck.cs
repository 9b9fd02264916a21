using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist {
	// The Deck class is a drawable component that represents a deck of cards (a "pile")
	// for dealing.
	// 
	// Note that there isn't always 52 cards in the deck in case you can't remember...
	internal sealed class Deck {
		// Default Z coordinate that a set of cards will appear at (note that the
		// 3D scene is still oriented toward the front, so the Z coordinate isn't
		// that significant (although we do need the depth buffering).
		public const float DefaultZ = -200.0f;

		// The cards in the deck, the last one being the top card.
		private ArrayR<Card> cards;

		// Where the cards rest
		private float x;
		private float y;

		// Sometimes a deck needs to be moved
		private Anim anim;

		/// True if no cards are in the deck.
		public bool IsEmpty {
			get {
				return cards.Count == 0;
			}
		}

		// Construct a deck at a static point. Builds no cards until BuildDeck is called.
		public Deck(float x, float y) {
			// Capacity starts at 54, room for a full pack plus two jokers, though BuildDeck
			// resizes to whatever array it is given.
			cards = new ArrayR<Card>(0, Card.TotalNumCards);
			// Zero animation time places the deck at once, so x and y are set before any card is
			// added.
			TranslateTo(x, y, 0.0f);
		}

		// Build and shuffle cards, adding the cards from the given array to the deck.
		// The cards are added face down in a shuffled order.
		public void BuildDeck(Random random, Card[] allCards) {
			// They will be added into the deck stack making it a stack of randomly ordered cards.
			cards.Resize(allCards.Length);
			// To simplify things, we will keep a random selection of indices we can remove elements from.
			ArrayR<int> randomIndices = new ArrayR<int>(allCards.Length);
			int i;
			// Start with every slot index 0..n-1; each card claims one slot at random and that
			// slot is removed, so every slot is filled exactly once.
			for (i = 0; i < randomIndices.Count; ++i)
				randomIndices[i] = i;

			foreach (Card card in allCards) {
				// Pick one card out of the remaining ones to add next
				i = random.Next(randomIndices.Count);
				// The card goes into a random remaining slot, not the next one, which is what
				// shuffles the stack.
				cards[randomIndices[i]] = card;
				// Reset card anim
				card.ResetPosAng(x, y, DefaultZ, 0.0f, 180.0f);
				card.RemoveAnim();
				// Every card starts hidden; only the top card is made visible after the loop.
				card.SetIndexRender(-1);
				// Remove the index it came from
				randomIndices.ReplaceWithLast(i);
			}
			// An empty allCards array would leave no top card here.
			cards.LastElement.SetIndexRender(Card.IndexRender01Deck);
		}

		// Clear the deck
		public void ClearDeck() {
			cards.Clear();
		}

		// Add a card to the deck, moving it with the optional animation time. The
		// card's index must be set.
		public void AddCard(Card card, bool faceUp, float animTime) {
			cards.Add(card);
			card.TranslateRotate(x, y, DefaultZ, 0.0f, faceUp ? 0.0f : 180.0f, animTime);
		}

		// Deal a card from the deck. It returns null if we can't deal anymore.
		public Card DealCard() {
			if (cards.Count == 0)
				return null;

			Card ret = cards.LastElement;
			// The dealt card gets render index 2 while the new top card takes 1, so both can be
			// drawn during the deal.
			ret.SetIndexRender(Card.IndexRender02DeckDeal);
			cards.RemLast(1);

			// LastElement may be null once the deck is emptied; the null check covers dealing the
			// last card.
			Card c = cards.LastElement;
			if (c != null)
				c.SetIndexRender(Card.IndexRender01Deck);

			return ret;
		}

		// Move a deck to the given point.
		public void TranslateTo(float x, float y, float animTime) {
			// With an animation time, create a translation animation; otherwise
			// move the deck and its cards right away.
			if (animTime > 0.0f)
				anim = new Anim(this, animTime, x, y);
			else {
				// Assigning the fields before moving the cards matters: Anim reads deck.x and
				// deck.y as its starting point next frame.
				this.x = x;
				this.y = y;
				// Translate any currently visible cards, immediately
				foreach (Card card in cards)
					card.TranslateTo(x, y, 0.0f);
			}
		}

		// Update the deck.
		public void Update(float dt) {
			// animation...
			if (anim != null && anim.Update(this, dt))
				anim = null;

			// Mark the most recently added card as being drawn
			// only once its anim is over, and mark the previously
			// visible one as invisible.
			Card c = cards.LastElement;
			if (c != null) {
				// A card added with animation keeps its old index until it lands, so the card
				// below stays visible until then.
				if (c.IndexRender != 1 && c.AnimOver) {
					c.SetIndexRender(Card.IndexRender01Deck);
					// If there was another card, hide it...
					if (cards.Count > 1) {
						// Only the card just below the top is hidden; cards further down were
						// hidden when they were covered.
						cards[cards.Count - 2].SetIndexRender(- 1);
					}
				}
			}
		}

		// Return true if the point given is over the card.
		// If evenIfEmpty is true, then we return true if the point is over the empty
		// card space of the deck (for "clicking" on it).
		public bool MouseOverIt(Vector2 m, bool evenIfEmpty) {
			Card c = cards.LastElement;
			if (c == null) {
				if (!evenIfEmpty)
					return false;
				// The empty-slot hit box is 66 by 92 units centred on the deck, a half-width of 33
				// and a half-height of 46.
				float xDist = x - m.X;
				if (xDist > 33.0f || xDist < -33.0f)
					return	false;
				float yDist = y - m.Y;
				if (yDist > 46.0f || yDist < -46.0f)
					return false;
				return true;
			}
			// Int32.MinValue in ZIndex is the no-hit result from the card test.
			return c.MouseOverIt(m).ZIndex != Int32.MinValue;
		}

		// Private member functions and such follow...

		private sealed class Anim {
			// Initialize a translation animation for the deck.
			public Anim(Deck deck, float animTime, float xDest, float yDest) {
				remainingTime = animTime;
				// Speed is distance over time; moving 100 units in 0.5 seconds gives 200 units per
				// second.
				xSpeed = (xDest - deck.x) / animTime;
				ySpeed = (yDest - deck.y) / animTime;
			}

			// Update this translation animation, moving the deck a bit.
			// Return true if the animation is over.
			public bool Update(Deck deck, float dt) {
				// A zero or negative step does nothing and never ends the animation.
				if (dt <= 0.0f)
					return false;
				
				bool ret;
				if (remainingTime > dt) {
					ret = false;
					remainingTime -= dt;
				} else {
					ret = true;
					// The last step is clipped to the remaining time so the deck lands exactly on
					// the destination instead of overshooting.
					dt = remainingTime;
				}

				// This passes zero time, so the deck moves at once and no new Anim replaces this
				// one.
				deck.TranslateTo(deck.x + xSpeed * dt, deck.y + ySpeed * dt, 0.0f);

				return ret;
			}


			private float	xSpeed;
			private float	ySpeed;
			private float	remainingTime;
		}
	}
}
