using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using System.Diagnostics;

namespace BidWhist
{
    #region Tournament Component
    /// <summary>
    /// A game component for keeping track of and updating the network session.
    /// </summary>
    internal sealed class TournamentComponent : GameComponent
    {
        /// <summary>
        /// Zero means no tournament is running; IsTournamentOn and LeaveSession both rely on this.
        /// </summary>
        public static int                           CrtTourId = 0;
        public static SessionTournamentType         CrtTourType;
        public static int                           CrtTourNumGamersPerRoom;
        /// <summary>
        /// Shared by every session this component wraps, so a player's progress survives from one
        /// round's session to the next.
        /// </summary>
        public static ArrayR<TournamentGamer>       AllGamers = new ArrayR<TournamentGamer>(0, MaxGamers);
        public static bool                          DebugWithAI = false;
        /// <summary>
        /// Zero until the first MatchTournamentGamers call. OnGamerLeft treats round 0 as the lobby
        /// before any game has been played.
        /// </summary>
        public static int                           TournamentRound = 0;
        public const  int                           MaxGamers = 30;
        public static bool                          IsTournamentOn { get { return CrtTourId != 0; } }

        ScreenManager screenManager; // need them for navigating back out to the menu when the session ends
        NetworkSession  networkSession;

        
        #region Creation
        /// <summary>
        /// Constructs a new component for managing the specified network session.
        /// </summary>
        TournamentComponent(ScreenManager screenManager, NetworkSession networkSession)
            : base(screenManager.Game)
        {
            // Dispose and Update need these kept, since session events arrive after construction.
            this.screenManager = screenManager;
            this.networkSession = networkSession;

            // Hook up ourselves to the session events.
            networkSession.GamerJoined  += new EventHandler<GamerJoinedEventArgs>(  GamerJoined);
            networkSession.GamerLeft    += new EventHandler<GamerLeftEventArgs>(    GamerLeft);
            networkSession.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(NetworkSessionEnded);
        }


        #endregion


        #region Cleanup
        /// <summary>
        /// Frees resources used by this object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhook from the Game component list.
                Game.Components.Remove(this);

                // Unhook from the services list.
                Game.Services.RemoveService(typeof(NetworkSession));

                // Dispose the object.
                if (networkSession != null)
                {
                    // Nulling the field makes later Update calls return early and stops a second
                    // Dispose from disposing the session twice.
                    networkSession.Dispose();
                    networkSession = null;
                }
            }

            base.Dispose(disposing);
        }


        #endregion


        #region Update
        /// <summary>
        /// Pumps the underlying network session and responds to any incoming packets.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // nothing to do if we do not have a session
            if (networkSession == null) return;

            // networkSession.Update raises the session events, so NetworkSessionEnded may clear
            // CrtTourId before the state check below runs.
            try
            {
                // Pump the underlying session object.
                networkSession.Update();

                // end tournament session if user requests it
                if (networkSession.SessionState == NetworkSessionState.Ended) LeaveSession();
            }
            catch (Exception e)
            {  
                Debug.WriteLine("NetworkSession.Update threw " + e);
                // Any failure while pumping tears the session down, the same as a normal end.
                LeaveSession();
            }
        }


        /// <summary>
        /// Event handler notices when the session has ended.
        /// </summary>
        void NetworkSessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            // signed out or removed by the host - the tournament is over for us
            if (e.EndReason == NetworkSessionEndReason.ClientSignedOut || e.EndReason == NetworkSessionEndReason.RemovedByHost)
            {
                // Other end reasons keep the tournament id, so LeaveSession leaves the player on
                // the current screen.
                CrtTourId = 0;
            }
        }
        

        /// <summary>
        /// Helper method ends the session if the user wants to leave. They stay on the same screen. If tournament is not going on
        /// we return to the host screen. 
        /// </summary>
        void LeaveSession()
        {
            // Tell screen manager we are leaving.
            NetworkSessionType sessionType = networkSession.SessionType;

            // Dispose nulls networkSession, so the session type has to be read first.
            Dispose();

            // if tournament is not going on, go to host screen
            if (CrtTourId == 0) screenManager.ReturnToCreateFindSession(sessionType, null);
        }
        
        #endregion


        #region Public Methods
        /// <summary>
        /// Creates a new instance of this component. MSFT decided to use a getter or setter so there is no way to do a task right
        /// after creating the component.
        /// </summary>
        public static void Create(ScreenManager screenManager, NetworkSession networkSession)
        {
            // retrieve session property for tour id
            NetworkSessionProperties sessionProperties = networkSession.SessionProperties;
            // Sessions created without this property give null here and are treated as
            // non-tournament.
            int? tourId = sessionProperties[(int)SessionProp.TournamentId];

            // are we the first to join this tournament
            if (tourId != null)
            {
                // Only the first session joined sets the id, resets the round and empties the pool
                // of gamers. Sessions for later rounds keep all three.
                if (!IsTournamentOn)
                {
                    // set global tournament id and init objects for new round
                    CrtTourId = tourId.Value;
                    TournamentRound = 0;
                    AllGamers.Clear();

                    // init AI gamer
                    if (DebugWithAI) { AllGamers.Add(new TournamentGamer(null)); AllGamers.Add(new TournamentGamer(null)); }
                }
            }

            // Register ourselves for access by game screens and other components
            Game game = screenManager.Game;
            // Dispose removes this service and the component again, so the two stay paired.
            game.Services.AddService(typeof(NetworkSession), networkSession);
            game.Components.Add(new TournamentComponent(screenManager, networkSession));
        }


        /// <summary>
        /// Leaves a multiplayer session. If definitive, the stale object NetworkSession is not handled. This is needed for fringe
        /// situations.
        /// </summary>
        public static bool LeaveSession(ScreenManager screenManager, bool definitive, string localGamertag)
        {
            // This can be null if the session was already torn down. The leave rules below still
            // apply.
            TournamentComponent tourComponent = screenManager.Game.Components.OfType<TournamentComponent>().FirstOrDefault();

            // definitive tournament leave
            if (definitive) { CrtTourId = 0; AllGamers.Clear(); }
            // otherwise just apply the consequences a gamer will run into when he tries to leave a tournament after having started it
            else OnGamerLeft(localGamertag);

            // Returns true only when a live component was found and disposed.
            if (tourComponent != null)
            {
                tourComponent.Dispose();
                return true;
            }
            else return false;
        }


        /// <summary>
        /// Only one gamer at a time can take on this role. tournament does not mix local and networking games.
        /// </summary>
        public static List<SignedInGamer> ChooseLocalGamer(PlayerIndex playerIndex)
        {
            SignedInGamer gamer = Gamer.SignedInGamers[playerIndex]; // find signed-in gamer object
            // A tournament needs a signed-in profile on this controller. The result always holds
            // exactly one gamer.
            if (gamer == null) throw new GamerPrivilegeException();

            List<SignedInGamer> gamers = new List<SignedInGamer>();
            gamers.Add(gamer);

            return gamers;
        }


        /// <summary>
        /// Find a gamer by its id within the overall pool of tournament gamers. Gamer might not be present if it has
        /// disconnected.
        /// </summary>
        public static TournamentGamer FindTournamentGamerByTag(string gamertag)
        {
            // A null tag matches nothing, including the AI entries.
            if (gamertag == null) return null;

            foreach (TournamentGamer tourGamer in AllGamers)
			    if (tourGamer.Gamertag == gamertag) return tourGamer;

            return null;
        }
        public static TournamentGamer FindTournamentGamerById(int gamerSessionId)
        {
            if (gamerSessionId < 0) return null;
            // NetworkGamer.Id is a byte, so the int is narrowed before comparing. Negative ids
            // were rejected above. AI entries have no Gamer and are skipped.
            byte byGamerSessionId = (byte)gamerSessionId;

            foreach (TournamentGamer tourGamer in AllGamers)
                if (tourGamer.IsRealGamer && tourGamer.Gamer.Id == byGamerSessionId) return tourGamer;

            return null;
        }

        
        public static LinkedList<TournamentGamer> FindTournamentGamersByRoomId(int roomId, bool prevRoom)
        {
            LinkedList<TournamentGamer> gamers = new LinkedList<TournamentGamer>();
            // -1 marks a gamer with no room, so a negative id returns an empty list, never null.
            if (roomId < 0) return gamers;

            if (prevRoom) { foreach (TournamentGamer gamer in AllGamers) if (gamer.PrevRoomId == roomId) gamers.AddLast(gamer); }
            else          { foreach (TournamentGamer gamer in AllGamers) if (gamer.CrtRoomId  == roomId) gamers.AddLast(gamer); }
            return gamers;
        }


        /// <summary>
        /// Matches kept gamers for a new round of gaming.
        /// </summary>
        public static void MatchTournamentGamers()
        {
            // The round is incremented before matching, so the first matched round is 1.
            TournamentRound++;

            // init list of unmatched gamers
            LinkedList<TournamentGamer> unmatchedGamers = new LinkedList<TournamentGamer>();
            // This is a copy, so gamers can be removed while grouping without touching AllGamers.
            foreach (TournamentGamer gamer in AllGamers) unmatchedGamers.AddLast(gamer);

            // room arrangement to find rivals
            TournamentGamer[] gamers = new TournamentGamer[MaxGamers];


            while (unmatchedGamers.Count > 0)
            {
                gamers[0] = unmatchedGamers.First.Value;
                unmatchedGamers.RemoveFirst();

                // kept gamer has been kicked
                int roomId = gamers[0].CrtRoomId;
                // A gamer with no room is dropped from the list and gets no opponents.
                if (roomId < 0) continue;


                // find all gamers who were in same room as first gamer in list
                int numRivals = 1;
                LinkedListNode<TournamentGamer> node = unmatchedGamers.First;
                while (node != null)
                {
                    // found rival
                    if (node.Value.CrtRoomId == roomId)
                    {
                        // add rival and remove gamer from list
                        gamers[numRivals++] = node.Value;

                        // node is last in list - next must be null to force loop end
                        LinkedListNode<TournamentGamer> tempNode = node;
                        // Advance before removing: a removed node's Next returns null and would
                        // end the scan early.
                        node = node.Next;
                        unmatchedGamers.Remove(tempNode);
                    }
                    // move on to next in list
                    else node = node.Next;
                }

                // each rival is now able to fight all other rivals in his room
                for (int i = 0; i < numRivals; i++)
                {
                    TournamentGamer gamer = gamers[i];
                    for (int j = 0; j < numRivals; j++)
                    {
                        // Opponents are appended here; only ResetGamerAndState clears them. In a
                        // room with A, B, C, D, A gets B, C, D. A spectator gets none, but still
                        // appears in the other gamers' lists.
                        if (j != i && !gamer.IsSpectating) gamer.CrtOpponents.Add(gamers[j].Gamertag);
                    }
                }
            }
        }
       

        /// <summary>
        /// Winner saves his information locally for next tournament round. Loser or observer makes a note in his info string for display
        /// in the lobby.
        /// </summary>
        public static void SetTournamentGameResult(string winnerGamertag1, string winnerGamertag2, string localGamertag)
        {
            TournamentGamer gamer;

            // local gamer won
            if (winnerGamertag1 == localGamertag || winnerGamertag2 == localGamertag)
            {
                gamer = FindTournamentGamerByTag(localGamertag);
                if (gamer == null) return; // kicked

                // This assigns the round number rather than incrementing, so winning round 3
                // records 3 rounds won.
                gamer.NumRoundsWon = TournamentRound;
            }
            // local gamer lost or is observer
            else
            {
                gamer = FindTournamentGamerByTag(localGamertag);
                if (gamer == null || gamer.IsSpectating) return; // kicked or observer

                // Only the first winner's tag is kept for the lobby label.
                gamer.DefeatedBy = winnerGamertag1;
            }
        }
        #endregion
        

        #region Events
        /// <summary>
        /// Event handler notifies us when a gamer has joined the session.
        /// </summary>
        static void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            TournamentGamer tourGamer = FindTournamentGamerByTag(e.Gamer.Gamertag);

            // already seen this gamer - only the network gamer object is new
            if (tourGamer != null) tourGamer.ResetGamerAndState(e.Gamer);

            // new gamer
            else AllGamers.Add(new TournamentGamer(e.Gamer));
        }


        /// <summary>
        /// Event handler notices when a gamer has left the session.
        /// </summary>
        static void GamerLeft(object sender, GamerLeftEventArgs e)
        {
            OnGamerLeft(e.Gamer.Gamertag);
        }
        static void OnGamerLeft(string gamertag)
        {
            TournamentGamer tourGamer = FindTournamentGamerByTag(gamertag);
            if (tourGamer != null)
            {
                // should have been kicked, no
                if (tourGamer.CrtState == TournamentGamer.State.InLobby)
                {
                    // can kick in lobby before games have been played - cannot rejoin once he's left
                    if (TournamentRound == 0) AllGamers.RemByValue(tourGamer, ArrayR<TournamentGamer>.Occurence.FirstOnly);

                    //  can kick in between rounds - player can rejoin later
                    else tourGamer.CrtState = TournamentGamer.State.Left;
                }

                // player has left lobby too late - remove from game!
                else if (tourGamer.CrtState == TournamentGamer.State.PrepPlay) tourGamer.SetPlay();
            }
        }
        #endregion

    }
    #endregion


    #region Tournament Gamer
    /// <summary>
    /// Use this class to wrap info about a player that might not be present in the room (eg in tournament kept like winners)
    /// </summary>
    internal sealed class TournamentGamer
    {
        // general
        public NetworkGamer Gamer;
        public State        CrtState;


        public string Gamertag
        {
            // Every AI entry reports this same tag.
            get { if (IsRealGamer) return Gamer.Gamertag; else return "AI_Test"; }
        }
        public bool IsRealGamer
        {
            get { return Gamer != null; }
        }
        public bool IsReady
        {
            // AI entries never block the ready check.
            get { return IsRealGamer ? Gamer.IsReady : true; }
        }
        
        // room ids
        public int  CrtRoomId, PrevRoomId = -1; // previous room used for reporting to player if he won but was kept or lost if he reported lost but was kept
        public ArrayR<string> CrtOpponents = new ArrayR<string>(0,3); // host goes first

        // states
        public int   NumRoundsWon = 0;
        public string DefeatedBy = null;
        public bool IsDefeated { get { return DefeatedBy != null; } }

        public string SpectatingOn = null; // room # to spectate on
        public bool IsSpectating { get { return SpectatingOn != null; } }
        public bool PrevSpectated; // was spectating

        // preparing to play
        public bool ForceStart = false; // host can play with spectators only
        public bool CanPlay { get { return !IsDefeated && CrtState != State.Left; } }
		

        public enum State
        {
            InLobby   =0, // all rounds
            PrepPlay  =1, // fore first round
            Playing   =2, // all round but the first
            Winner    =3, // game over tournament
            Left      =4 // left tournament on purpose
        }


        #region Creation
        public TournamentGamer(NetworkGamer gamer)
        {
            // Rounds won, defeat and spectating are not reset here, so a rejoining gamer keeps
            // them.
            ResetGamerAndState(gamer);
        }
        public void ResetGamerAndState(NetworkGamer gamer)
        {
            Gamer = gamer;
            CrtState = State.InLobby;
            CrtRoomId = -1;
            CrtOpponents.Clear();
        }
        public void SetPlay()
        {
            CrtState = State.Playing;
            // This records where the gamer played or watched for this round before the room is
            // reassigned.
            PrevRoomId = CrtRoomId;
            PrevSpectated = SpectatingOn != null;
            ForceStart = false;
        }
        #endregion


        /// <summary>
        /// Label displayed in lobby.
        /// </summary>
        public string GetInfoString()
        {      
            // rounds won
            if      (IsDefeated) return (SpectatingOn == null) ? "Defeated by " + DefeatedBy : "Follow " + SpectatingOn;
            else if (CrtState == State.InLobby) return NumRoundsWon + " Rounds Won";

            // winner
            else if (CrtState == State.Winner) return "Tournament Winner!";

            // left
            else if (CrtState == State.Left) return "Left Tournament";

            // opponent
            else if (CrtState == State.PrepPlay || CrtOpponents.Count == 0) return "Preparing to Play...";
            else
            {
                // display first 1 or 2 opponents
                string oppStr = CrtOpponents[0];
                // At most two tags are shown even when there are three opponents, for example "B,
                // C".
                if (CrtOpponents.Count > 1) oppStr += ", " + CrtOpponents[1];
                return oppStr;
            }
        }
    }
    #endregion
}
