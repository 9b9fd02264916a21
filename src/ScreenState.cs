using Microsoft.Xna.Framework;

namespace BidWhist {
	// Implements states the current screen can be in.
	public enum ScreenState {
		/// <summary>
		/// Screens move from TransitionOn to Active, then through TransitionOff to Hidden.
		/// </summary>
		TransitionOn,		// Transitioning on...
		Active,				// Active...
		TransitionOff,		// Transition off...
		Hidden				// The screen is now hidden...
	}
}
