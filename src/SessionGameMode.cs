using System;

namespace BidWhist {
	// Implements the MODE of a session to control what will happen
	// after we enter the session.
	internal enum SessionGameMode {
		Regular,			// Regular game, pass machine to machine
		/// <summary>
		/// Behaves like TournamentLobby but first shows a dialog of who is present.
		/// </summary>
		TournamentLobbyFirst,	// Once you enter the tournament lobby, display a dialog saying who is currently present
		TournamentLobby,	// Tournament lobby mode, promote through squad, then into a game
		TournamentGame,		// Game of a tournament, play the hand, and then decide what to do next...
	};

	// Implements properties of a session
	internal enum SessionProp {
		GameMode,			// Mode in the SessionGameMode enum
		/// <summary>
		/// Keys for session properties; each names the kind of value stored under it.
		/// </summary>
		TournamentId,		// Tournament Id (in dictionary)
		TournamentType,		// Type of the tournament (game kind)
		TournamentGamers,
		RoomId				// Read/Write: Room ID (game lobby) id for "from options"
	}

	// Implements the different kinds of tournaments we support
	internal enum SessionTournamentType {
		Generic,			// Generic tournament every one can play in
		Exclusive			// Only users which got an invite may show up
	}
}

namespace BidWhist {
	// Implements what slot 0 of a session's properties says it holds; a plain session leaves 0 there.
	internal static class NetworkSessionMenu {
		internal enum NowPlaying {
			Session,			// Plain session (slot 0 is 0)
			TournamentLobby,	// Lobby session of a tournament
			TournamentGame,		// Lobby session of a tournament whose games are playing
			TournamentGameRoom	// Game-room session of a tournament
		}
	}
}
