/*
 * Runs a tournament lobby and hands its members off to per-room game sessions using XNA
 * networking. One of three constructors picks a deferred operation (create, join, or
 * find-or-create). The first active Update performs it, which yields a lobby NetworkSession
 * registered with TournamentComponent. While in the lobby, each Update sends at most one pending
 * local message or, on the host, decides whether to split ready gamers into rooms, then drains
 * incoming packets encoded as PlayerPackage. When the host's start message arrives, each peer
 * leaves the lobby and either creates its room session or keeps searching for it until a timer
 * runs out; gameplay loads once that session is Playing. Input lets the exclusive-lobby host
 * choose gamers to remove and lets defeated gamers choose whom to spectate, and Draw lists every
 * gamer in two columns.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Net;

namespace BidWhist
{
    /// <summary>
    /// The tournament screen.
    /// </summary>
    internal sealed class TournamentScreen : MenuScreen
    {
        /// <summary>
        /// Network action chosen by the constructor; Update runs it once on the first active frame
        /// and then resets it to None, with FindReturn leading to StartFindLobbySession.
        /// </summary>
        enum Operation
        {
            None,
            CreateNew,
            JoinNew,
            FindReturn,
        }

        /// <summary>
        /// Outcome of a gamer's previous room, sent as Param2 of result packages; SendGameResult
        /// derives it from PrevSpectated and IsDefeated, and ReceiveGameResult ignores Spectated.
        /// </summary>
        enum RoomResult
        {
            Spectated,
            Defeated,
            Victorious,
        }

        /// <summary>
        /// One lobby message: a flag byte followed by two Int32 parameters, whose meaning depends
        /// on the flag (for example a packed room assignment, a room id and result, or a gamer id).
        /// </summary>
        private sealed class PlayerPackage
        {
            /// <summary>
            /// Each value travels as its byte value, so reordering or inserting values changes what
            /// peers decode.
            /// </summary>
            public enum DescFlag
            {
                PrepTournamentGame,
                StartTournamentGame,
                ResultTournamentGame,
                ReplyResultTournamentGame,
                WinnerTournament,
                ForceStart,
                Spectate,
            }

            DescFlag flag;
            int param1;
            int param2;

            public DescFlag Flag
            {
                get { return flag; }
            }

            public int Param1
            {
                get { return param1; }
            }

            public int Param2
            {
                get { return param2; }
            }

            public PlayerPackage(DescFlag flag, int param1, int param2)
            {
                this.flag = flag;
                this.param1 = param1;
                this.param2 = param2;
            }

            /// <summary>
            /// Field-by-field copy of another package.
            /// </summary>
            public PlayerPackage(PlayerPackage package)
            {
                param1 = package.param1;
                param2 = package.param2;
                flag = package.flag;
            }

            /// <summary>
            /// Reads the flag and both parameters in exactly the order WritePackage writes them;
            /// the two must stay in step or every later field is misread.
            /// </summary>
            public PlayerPackage(PacketReader packetReader, int playerIndex)
            {
                flag = (DescFlag)packetReader.ReadByte();
                param1 = packetReader.ReadInt32();
                param2 = packetReader.ReadInt32();
            }

            /// <summary>
            /// Appends the package to the shared writer; the caller then sends it with SendData.
            /// </summary>
            public void WritePackage(PacketWriter packetWriter)
            {
                packetWriter.Write((byte)flag);
                packetWriter.Write(param1);
                packetWriter.Write(param2);
            }
        }

        /// <summary>
        /// Text scale for gamer rows and the force-start line.
        /// </summary>
        const float FontScale = 0.8f;
        /// <summary>
        /// Scale applied to the ready icon; combined with IconWidth it sets how far the gamertag
        /// sits right of the icon.
        /// </summary>
        const float IconScale = 0.7f;
        const float IconWidth = 28;
        /// <summary>
        /// Seconds, counted down in Update, during which a gamer who does not create its room keeps
        /// repeating the search for it.
        /// </summary>
        const float TryingJoinGameTime = 30;
        /// <summary>
        /// Seconds the room host waits after the room reaches its expected gamer count before
        /// calling StartGame.
        /// </summary>
        const float WaitToStartGame = 2;
        const float WaitTournamentOver = 5;

        /// <summary>
        /// Non-null only while this screen is in the lobby; Update's lobby branch depends on it,
        /// and it is set to null on leaving, which switches Update to the room phase.
        /// </summary>
        NetworkSession lobbySession;
        /// <summary>
        /// Session passed to the join constructor; consumed and cleared by the first Update.
        /// </summary>
        AvailableNetworkSession joinTournamentSession;
        /// <summary>
        /// Find results kept alive until the join that uses them completes; released in the join
        /// callbacks and in UnloadContent.
        /// </summary>
        AvailableNetworkSessionCollection availableSessions;
        NetworkSessionType sessionType;
        Operation operation = Operation.None;

        /// <summary>
        /// Set when the host's winner message arrives; from then on Update does nothing more.
        /// </summary>
        bool tournamentIsOver;

        /// <summary>
        /// Host-only guard so the room assignment or the winner announcement goes out once per
        /// screen.
        /// </summary>
        bool hostDoneSending;
        /// <summary>
        /// Pending outgoing messages; Update sends one per frame, results first, then force start,
        /// then spectate.
        /// </summary>
        bool sendResults;
        bool sendForceStart;
        bool sendSpectate;

        /// <summary>
        /// Room session created or joined after the start message; while non-null, Update watches
        /// it for Playing.
        /// </summary>
        NetworkSession gameSession;
        /// <summary>
        /// Room assignment taken from the PrepTournamentGame package addressed to the local gamer:
        /// the room id, whether this machine creates the room, and how many real gamers the room
        /// should hold.
        /// </summary>
        byte gameSessionRoomId;
        bool createGameSession;
        int numPlayersInGameSession;
        /// <summary>
        /// Counts down TryingJoinGameTime while searching for a room, then WaitToStartGame once a
        /// room session exists.
        /// </summary>
        float waitingTimer;
        /// <summary>
        /// Gamertag highlighted for removal or spectating; null when nothing is selected.
        /// </summary>
        string selectedGamertag;

        /// <summary>
        /// Instantiates the tournament screen
        /// </summary>
        /// <param name="sessionType">Session type</param>
        /// <param name="tourType">Tournament type</param>
        /// <param name="numGamersPerRoom">Number of gamers per room</param>
        public TournamentScreen(NetworkSessionType sessionType, SessionTournamentType tourType, int numGamersPerRoom)
            : base(Resources.Tournament)
        {
            // Tournament type and room size are stored on TournamentComponent so
            // DefineLobbySessionProp can advertise them when the lobby is created.
            this.sessionType = sessionType;
            TournamentComponent.CrtTourType = tourType;
            TournamentComponent.CrtTourNumGamersPerRoom = numGamersPerRoom;
            operation = Operation.CreateNew;
        }

        /// <summary>
        /// Instantiates the tournament screen
        /// </summary>
        /// <param name="sessionType">Session type</param>
        /// <param name="tournamentSession">Existing tournament</param>
        public TournamentScreen(NetworkSessionType sessionType, AvailableNetworkSession tournamentSession)
            : base(Resources.Tournament)
        {
            this.sessionType = sessionType;
            this.joinTournamentSession = tournamentSession;

            // Copies the advertised tournament type and room size; a property that is missing
            // leaves the current TournamentComponent setting unchanged.
            NetworkSessionProperties props = tournamentSession.SessionProperties;

            Nullable<int> val = props[(int)SessionProp.TournamentType];
            if (val != null)
                TournamentComponent.CrtTourType = (SessionTournamentType)val.Value;
            val = props[(int)SessionProp.TournamentGamers];
            if (val != null)
                TournamentComponent.CrtTourNumGamersPerRoom = val.Value;

            operation = Operation.JoinNew;
        }

        /// <summary>
        /// Instantiates the tournament screen, that will return to find Sessions
        /// </summary>
        public TournamentScreen(NetworkSessionType sessionType)
            : base(Resources.Tournament)
        {
            // No settings are given; Update will search for a lobby and create one if none is
            // usable.
            this.sessionType = sessionType;
            operation = Operation.FindReturn;
        }

        /// <summary>
        /// Loads graphics content for this screen. 
        /// </summary>
        public override void LoadContent()
        {
            // Only positions the title; the textures are fetched when they are drawn.
            titleLocationY = 40;
        }

        /// <summary>
        /// Unloads graphics content for this screen.
        /// </summary>
        public override void UnloadContent()
        {
            // Releases find results left over if the screen closes before a join completes.
            if (availableSessions != null)
            {
                availableSessions.Dispose();
                availableSessions = null;
            }
        }

        /// <summary>
        /// Used to call HandleMenuCancel and HandleMenuSelect
        /// </summary>
        /// <param name="input">Current input state</param>
        public override void HandleInput(InputState input)
        {
            // Three modes of input: the host of an exclusive lobby picks gamers to remove (mode 0)
            // before the tournament starts; a defeated local gamer picks someone to spectate (mode
            // 1); everyone else gets plain select and cancel. HandleSelectGamer returns false when
            // nothing is selected and no up or down was pressed, so select and cancel still reach
            // the normal handlers.
            LocalNetworkGamer localGamer = GetLocalGamer();
            if (localGamer != null && localGamer.IsHost && !TournamentComponent.IsTournamentOn && TournamentComponent.CrtTourType == SessionTournamentType.Exclusive)
            {
                if (!HandleSelectGamer(localGamer, input, 0))
                    HandleNormalInput(localGamer, input);
                return;
            }
            if (localGamer != null)
            {
                TournamentGamer localTGamer = GetLocalTourGamer();
                if (localTGamer != null && localTGamer.IsDefeated)
                {
                    if (!HandleSelectGamer(localGamer, input, 1))
                        HandleNormalInput(localGamer, input);
                    return;
                }
            }
            HandleNormalInput(localGamer, input);
        }

        /// <summary>
        /// localGamer is null before the lobby exists, so cancel then goes straight to the leave
        /// confirmation.
        /// </summary>
        void HandleNormalInput(LocalNetworkGamer localGamer, InputState input)
        {
            PlayerIndex playerIndex;

            if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                HandleMenuSelect(localGamer);
            else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
                HandleMenuCancel(localGamer);
        }

        /// <summary>
        /// Up and down move selectedGamertag through the other gamers' tags in AllGamers order,
        /// with null as an extra stop at both ends. With names A, B, C: from null, down gives A and
        /// up gives C; from C, down gives null. Returns true whenever it used the input, including
        /// a select press on a selected gamer.
        /// </summary>
        bool HandleSelectGamer(LocalNetworkGamer localGamer, InputState input, int removeOrSpectate)
        {
            PlayerIndex playerIndex;

            int dir = 0;
            if (input.IsMenuDown(ControllingPlayer))
                dir = 1;
            else if (input.IsMenuUp(ControllingPlayer))
                dir = -1;
            if (dir != 0)
            {
                // num counts the local gamer too, which is why names has num - 1 slots; with only
                // one gamer nothing can be selected, but the key press is still consumed.
                int num = lobbySession.AllGamers.Count;
                if (num > 1)
                {
                    int index = 0;
                    int selected = -1;
                    string[] names = new string[num - 1];
                    foreach (NetworkGamer gamer in lobbySession.AllGamers)
                    {
                        if (gamer.Id != localGamer.Id)
                        {
                            if (selectedGamertag == gamer.Gamertag)
                                selected = index;
                            names[index++] = gamer.Gamertag;
                        }
                    }
                    // No current selection, or the selected gamer is no longer listed: the
                    // selection enters from the top or the bottom depending on direction.
                    if (selected == -1)
                    {
                        if (dir == 1)
                            selectedGamertag = names[0];
                        else
                            selectedGamertag = names[names.Length - 1];
                    }
                    else
                    {
                        selected += dir;
                        if (selected == -1 || selected >= names.Length)
                            selectedGamertag = null;
                        else
                            selectedGamertag = names[selected];
                    }
                }

                return true;
            }
            else
            {
                // Drops the selection if that gamer has left the lobby since it was chosen.
                if (selectedGamertag != null)
                {
                    bool remove = true;
                    foreach (NetworkGamer gamer in lobbySession.AllGamers)
                        if (selectedGamertag == gamer.Gamertag)
                        {
                            remove = false;
                            break;
                        }
                    if (remove)
                        selectedGamertag = null;
                }
                if (selectedGamertag != null)
                {
                    if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                    {
                        if (removeOrSpectate == 0)
                        {
                            MessageBoxScreen confirmRemoveGamerMessageBox =
                                new MessageBoxScreen(Resources.ConfirmRemoveGamer);
                            // The gamer is looked up again by tag when the box is accepted,
                            // because the lobby may have changed or been left while the box was
                            // open.
                            confirmRemoveGamerMessageBox.Accepted += delegate
                            {
                                if (lobbySession != null)
                                {
                                    foreach (NetworkGamer gamer in lobbySession.AllGamers)
                                        if (selectedGamertag == gamer.Gamertag)
                                        {
                                            // RemoveFromSession removes the whole machine that
                                            // gamer is on.
                                            gamer.Machine.RemoveFromSession();
                                            break;
                                        }
                                }
                                selectedGamertag = null;
                            };
                            ScreenManager.AddScreen(confirmRemoveGamerMessageBox, ControllingPlayer);
                        }
                        else
                        {
                            TournamentGamer localTGamer = GetLocalTourGamer();
                            if (localTGamer != null)
                            {
                                // Selecting the gamer already being spectated turns spectating
                                // off; any other selection switches to it.
                                if (localTGamer.SpectatingOn != selectedGamertag)
                                {
                                    localTGamer.SpectatingOn = selectedGamertag;
                                }
                                else
                                {
                                    localTGamer.SpectatingOn = null;
                                }
                                // The new target is broadcast by SendSpectate on the next lobby
                                // Update.
                                sendSpectate = true;
                            }
                        }
                    }
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// The first select marks the local gamer ready; each later select toggles its force-start
        /// request and queues a broadcast. Gamers who cannot play are ignored.
        /// </summary>
        void HandleMenuSelect(LocalNetworkGamer localGamer)
        {
            if (localGamer != null)
            {
                TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerByTag(localGamer.Gamertag);
                if (tourGamer != null && tourGamer.CanPlay)
                {
                    if (!localGamer.IsReady)
                        localGamer.IsReady = true;
                    else
                    {
                        tourGamer.ForceStart = !tourGamer.ForceStart;
                        sendForceStart = true;
                    }
                }
            }
        }

        /// <summary>
        /// When ready, cancel withdraws readiness and any force-start request; otherwise it asks
        /// whether to leave the tournament.
        /// </summary>
        void HandleMenuCancel(LocalNetworkGamer localGamer)
        {
            if (localGamer != null && localGamer.IsReady)
            {
                localGamer.IsReady = false;

                TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerByTag(localGamer.Gamertag);
                if (tourGamer != null)
                {
                    if (tourGamer.ForceStart)
                    {
                        tourGamer.ForceStart = false;
                        sendForceStart = true;
                    }
                }
            }
            else
            {
                MessageBoxScreen confirmExitMessageBox = new MessageBoxScreen(Resources.ConfirmLeaveTournament);
                confirmExitMessageBox.Accepted += delegate
                {
                    // Leaves the lobby through TournamentComponent; nulling lobbySession stops
                    // lobby processing before the screen returns to the create/find screen.
                    string gamertag = (localGamer != null) ? localGamer.Gamertag : null;
                    TournamentComponent.LeaveSession(ScreenManager, true, gamertag);
                    lobbySession = null;

                    // Go back to the create/find session screen
                    ScreenManager.ReturnToCreateFindSession(sessionType, null);
                };

                ScreenManager.AddScreen(confirmExitMessageBox, ControllingPlayer);
            }
        }

        /// <summary>
        /// Updates the state of this component every frame.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Nothing below runs while another screen, such as a message box or busy screen, makes
            // this one inactive.
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
            if (IsActive == false)
                return;

            // The constructor's operation runs here, once, on the first active frame.
            if (operation != Operation.None)
            {
                if (operation == Operation.CreateNew)
                    StartCreateLobby();
                else if (operation == Operation.JoinNew)
                {
                    StartJoinLobby(joinTournamentSession);
                    // The join target is needed only for this call.
                    joinTournamentSession = null;
                }
                else
                {
                    StartFindLobbySession();
                }
                operation = Operation.None;
            }
            else if (tournamentIsOver)
                return;
            else if (lobbySession != null)
            {
                // Check for local input
                LocalNetworkGamer localGamer = GetLocalGamer();

                // Only one pending message goes out per frame, and the host's room logic waits
                // until none are pending.
                if (sendResults)
                {
                    // A null recipient broadcasts the local result to the whole lobby.
                    SendGameResult(localGamer, null);
                    sendResults = false;
                }
                else if (sendForceStart)
                {
                    SendForceStart(localGamer);
                    sendForceStart = false;
                }
                else if (sendSpectate)
                {
                    SendSpectate(localGamer);
                    sendSpectate = false;
                }
                else if (lobbySession.IsHost && !hostDoneSending)
                {
                    // Counts, among gamers who can still play: all of them, those already playing,
                    // those ready and not playing, and how many of the ready ones asked for a
                    // force start.
                    int numReadyGamers = 0;
                    int numGamers = 0;
                    int numGamersInPlay = 0;
                    int numGamersForced = 0;
                    foreach (TournamentGamer tourGamer in TournamentComponent.AllGamers)
                        if (tourGamer.CanPlay)
                        {
                            numGamers++;
                            if (tourGamer.CrtState == TournamentGamer.State.Playing)
                            {
                                numGamersInPlay++;
                            }
                            else if (tourGamer.IsReady)
                            {
                                numReadyGamers++;
                                if (tourGamer.ForceStart)
                                    numGamersForced++;
                            }
                        }

                    bool force = false;
                    // Force start needs nobody in a game and at least half the playable gamers
                    // asking: with 5 playable, 3 requests give 6 >= 5 and force, 2 give 4 < 5 and
                    // do not. In an exclusive lobby before the tournament is on, the host must
                    // also be one of those asking.
                    if (numGamersInPlay == 0 && numGamersForced * 2 >= numGamers)
                    {
                        if (!TournamentComponent.IsTournamentOn && TournamentComponent.CrtTourType == SessionTournamentType.Exclusive)
                        {
                            TournamentGamer localTGamer = GetLocalTourGamer();
                            if (localTGamer != null && localTGamer.ForceStart)
                                force = true;
                        }
                        else
                            force = true;
                    }

                    // With one or no playable gamer left after at least one round, the host
                    // announces the result; before the first round it keeps waiting.
                    if (numGamers <= 1)
                    {
                        if (TournamentComponent.TournamentRound > 0)
                        {
                            PacketWriter packetWriter = GetPacketWriter();
                            // Winner is the lobby id of the single remaining playable gamer when
                            // that gamer is real; otherwise it stays -1, meaning no named winner.
                            int winnerTourId = -1;
                            if (numGamers == 1)
                            {
                                foreach (TournamentGamer tourGamer in TournamentComponent.AllGamers)
                                    if (tourGamer.CanPlay)
                                    {
                                        if (tourGamer.IsRealGamer)
                                            winnerTourId = tourGamer.Gamer.Id;
                                        break;
                                    }
                            }
                            PlayerPackage packageWinner = new PlayerPackage(PlayerPackage.DescFlag.WinnerTournament, winnerTourId, -1);
                            packageWinner.WritePackage(packetWriter);
                            // Broadcast to the lobby; the receive loop below handles the host's
                            // own copy like anyone else's, which is how the host also sets
                            // tournamentIsOver.
                            localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
                            hostDoneSending = true;
                        }
                    }
                    else if (numReadyGamers == numGamers || force)
                    {
                        PacketWriter packetWriter = GetPacketWriter();
                        LinkedList<TournamentGamer> list = new LinkedList<TournamentGamer>();
                        foreach (TournamentGamer tourGamer in TournamentComponent.AllGamers)
                            if (tourGamer.CanPlay)
                                list.AddLast(tourGamer);
                        // Room ids start at 10 and rise by one per room; each must fit in one byte
                        // of the packed command.
                        byte roomId = 10;
                        // Room members occupy the first slots, followed by any gamers spectating
                        // them.
                        TournamentGamer[] roomGamers = new TournamentGamer[TournamentComponent.MaxGamers];
                        int maxGamersPerRoom = TournamentComponent.CrtTourNumGamersPerRoom;
                        // Builds rooms until at most one gamer remains; a single leftover gamer is
                        // not put in a room.
                        while (list.Count > 1)
                        {
                            int numGamersInRoom;
                            // Sizing avoids leaving one gamer alone. With rooms of 4 and 9 gamers:
                            // 9 gives 4, then 5 gives 3 (count - 2), then 2 gives 2. When the
                            // remaining count is one over the room size but 3 or fewer, all go
                            // into one larger room.
                            if (list.Count <= maxGamersPerRoom)
                                numGamersInRoom = list.Count;
                            else if (list.Count == maxGamersPerRoom + 1)
                            {
                                if (list.Count > 3)
                                    numGamersInRoom = list.Count - 2;
                                else
                                    numGamersInRoom = list.Count;
                            }
                            else
                                numGamersInRoom = maxGamersPerRoom;
                            // The first remaining gamer in list order opens the room; the rest are
                            // drawn at random.
                            roomGamers[0] = list.First.Value;
                            list.RemoveFirst();
                            for (int j = 1; j < numGamersInRoom; j++)
                            {
                                LinkedListNode<TournamentGamer> node;
                                // Normally a node is chosen by walking a random number of steps
                                // from the head; with DebugWithAI the last node is taken, making
                                // the split repeatable.
                                if (!TournamentComponent.DebugWithAI)
                                {
                                    node = list.First;
                                    int rndIndex = Useful.RandomInt(0, list.Count);
                                    for (int k = 0; k < rndIndex; k++)
                                        node = node.Next;
                                }
                                else
                                {
                                    node = list.Last;
                                }
                                roomGamers[j] = node.Value;
                                list.Remove(node);
                            }
                            // Counts real gamers, players and spectators, so the room host knows
                            // how many must join before starting.
                            byte numRealGamers = 0;
                            for (int j = 0; j < numGamersInRoom; j++)
                                if (roomGamers[j].IsRealGamer)
                                    numRealGamers++;
                            // Any gamer whose SpectatingOn names a player in this room is appended
                            // after the players and receives the same room assignment.
                            int pos = 0;
                            foreach (TournamentGamer tourGamer in TournamentComponent.AllGamers)
                            {
                                string specGamerTag = tourGamer.SpectatingOn;
                                if (specGamerTag == null)
                                    continue;
                                for (int j = 0; j < numGamersInRoom; j++)
                                {
                                    if (specGamerTag == roomGamers[j].Gamertag)
                                    {
                                        roomGamers[numGamersInRoom + pos] = tourGamer;
                                        pos++;
                                        if (tourGamer.IsRealGamer)
                                            numRealGamers++;
                                        break;
                                    }
                                }
                            }
                            numGamersInRoom += pos;

                            byte createFlag = 1; //creates room the first time. The other gamers will just join that room
                            // Gamers without a network gamer get no package, so the create flag
                            // goes to the first room member that has one.
                            for (int j = 0; j < numGamersInRoom; j++)
                            {
                                NetworkGamer gamer = roomGamers[j].Gamer;
                                if (gamer == null)
                                    continue;
                                // Param1 packs the lobby id, room id, create flag and real-gamer
                                // count into one int; see PackCommand.
                                PlayerPackage package = new PlayerPackage(PlayerPackage.DescFlag.PrepTournamentGame, PackCommand(gamer.Id, roomId, createFlag, numRealGamers), -1);
                                package.WritePackage(packetWriter);
                                // SendData empties the writer, so each assignment goes out as its
                                // own packet.
                                localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
                                createFlag = 0;
                            }
                            roomId++;
                        }
                        // Sent after every assignment on the same reliable in-order channel, so
                        // peers have their room before they act on the start.
                        PlayerPackage packageStart = new PlayerPackage(PlayerPackage.DescFlag.StartTournamentGame, -1, -1);
                        packageStart.WritePackage(packetWriter);
                        localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
                        hostDoneSending = true;
                    }
                }

                // The game object owns a shared reader reused for every packet.
                PacketReader packetReader = ((BidWhistGame)ScreenManager.Game).PacketReader;
                // Drains every packet received since the last frame.
                while (localGamer.IsDataAvailable)
                {
                    NetworkGamer sender;
                    localGamer.ReceiveData(packetReader, out sender);
                    {
                        PlayerPackage package = new PlayerPackage(packetReader, 0 /*ignored*/);
                        switch (package.Flag)
                        {
                            case PlayerPackage.DescFlag.PrepTournamentGame:
                                // Host-only messages are ignored unless the sender is known and is
                                // the lobby host.
                                if (sender == null || !sender.IsHost)
                                    break;
                                byte gamerLobbyId, gameRoomId, createFlag, numGamers;
                                UnpackCommand(package.Param1, out gamerLobbyId, out gameRoomId, out createFlag, out numGamers);
                                // Only the addressed gamer stores the create flag and expected
                                // count, but every peer records each gamer's room for display.
                                if (gamerLobbyId == localGamer.Id)
                                {
                                    this.gameSessionRoomId = gameRoomId;
                                    this.createGameSession = (createFlag > 0);
                                    this.numPlayersInGameSession = numGamers;
                                }
                                TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerById(gamerLobbyId);
                                if (tourGamer != null)
                                {
                                    tourGamer.CrtState = TournamentGamer.State.PrepPlay;
                                    tourGamer.CrtRoomId = gameRoomId;
                                }
                                break;
                            case PlayerPackage.DescFlag.StartTournamentGame:
                                if (sender == null || !sender.IsHost)
                                    break;
                                // Pairs opponents, leaves the lobby, and nulls lobbySession so the
                                // next Update runs the room phase.
                                TournamentComponent.MatchTournamentGamers();

                                TournamentComponent.LeaveSession(ScreenManager, false, localGamer.Gamertag);
                                selectedGamertag = null;
                                lobbySession = null;

                                // The room's creator creates the session; the others search for
                                // it, retrying until TryingJoinGameTime runs out.
                                if (createGameSession)
                                {
                                    StartCreateGameRoomSession();
                                }
                                else
                                {
                                    waitingTimer = TryingJoinGameTime;
                                    StartFindGameRoomSession();
                                }
                                break;
                            // A broadcast result is applied, and each remote receiver replies with
                            // its own result directly to the sender, so a gamer returning to the
                            // lobby learns the other outcomes.
                            case PlayerPackage.DescFlag.ResultTournamentGame:
                                ReceiveGameResult(sender, package);
                                if (!sender.IsLocal)
                                    SendGameResult(localGamer, sender);
                                break;
                            // Replies are only applied, never answered, so the exchange ends after
                            // one round trip.
                            case PlayerPackage.DescFlag.ReplyResultTournamentGame:
                                ReceiveGameResult(sender, package);
                                break;
                            case PlayerPackage.DescFlag.WinnerTournament:
                                if (sender == null || !sender.IsHost)
                                    break;
                                int winnerTourId = package.Param1;
                                // A negative id means no named winner, but the tournament still
                                // ends.
                                if (winnerTourId >= 0)
                                {
                                    TournamentGamer winner = TournamentComponent.FindTournamentGamerById(winnerTourId);
                                    if (winner != null)
                                        winner.CrtState = TournamentGamer.State.Winner;
                                }
                                tournamentIsOver = true;
                                break;
                            case PlayerPackage.DescFlag.ForceStart:
                                ReceiveForceStart(sender, package);
                                break;
                            case PlayerPackage.DescFlag.Spectate:
                                ReceiveSpectate(sender, package);
                                break;
                        }
                    }
                }
            }
            else
            {
                // Room phase: the lobby has been left and a room session is being created, found
                // or played.
                float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

                if (gameSession != null)
                {
                    if (IsExiting == false)
                    {
                        // Every member loads gameplay once the room session reaches Playing.
                        if (gameSession.SessionState == NetworkSessionState.Playing)
                        {
                            LoadingScreen.Load(ScreenManager, true, ControllingPlayer, new GameplayScreen(gameSession));
                        }
                        else if (gameSession.IsHost && gameSession.AllGamers.Count == numPlayersInGameSession)
                        {
                            waitingTimer -= elapsedTime;
                            if (waitingTimer <= 0)
                                gameSession.StartGame();
                        }
                    }
                }
                else
                {
                    // No room session yet: this countdown limits how long EndFindGameRoomSession
                    // keeps retrying.
                    if (waitingTimer > 0)
                        waitingTimer -= elapsedTime;
                }
            }
        }

        /// <summary>
        /// Builds session properties used both to create and to search for lobbies. A running
        /// tournament is advertised as a game with its id; otherwise the session is marked as a
        /// lobby. A null initiator, used when searching, sets only the game mode, so unset
        /// properties do not narrow the search.
        /// </summary>
        public static NetworkSessionProperties DefineLobbySessionProp(string initiatorGamertag)
        {
            NetworkSessionProperties prop = new NetworkSessionProperties();
            if (TournamentComponent.IsTournamentOn)
            {
                prop[(int)SessionProp.GameMode] = (int)NetworkSessionMenu.NowPlaying.TournamentGame;
                prop[(int)SessionProp.TournamentId] = TournamentComponent.CrtTourId;
            }
            else
            {
                prop[(int)SessionProp.GameMode] = (int)NetworkSessionMenu.NowPlaying.TournamentLobby;
                if (initiatorGamertag != null)
                {
                    // The id comes from the current millisecond (1 to 999 here), replaced by a
                    // random value when it is 0, so it is never 0.
                    int sessionHashKey = System.DateTime.Now.Millisecond;
                    if (sessionHashKey == 0)
                        sessionHashKey = Useful.RandomInt(1, 987654321);
                    prop[(int)SessionProp.TournamentId] = sessionHashKey;
                    prop[(int)SessionProp.TournamentType] = (int)TournamentComponent.CrtTourType;
                    prop[(int)SessionProp.TournamentGamers] = TournamentComponent.CrtTourNumGamersPerRoom;
                }
            }
            return prop;
        }

        /// <summary>
        /// Tournament id plus room id identify one room, so each searching gamer finds only its own
        /// room.
        /// </summary>
        NetworkSessionProperties DefineGameRoomProp()
        {
            NetworkSessionProperties prop = new NetworkSessionProperties();
            prop[(int)SessionProp.GameMode] = (int)NetworkSessionMenu.NowPlaying.TournamentGameRoom;
            prop[(int)SessionProp.TournamentId] = TournamentComponent.CrtTourId;
            prop[(int)SessionProp.RoomId] = gameSessionRoomId;
            return prop;
        }

        /// <summary>
        /// Searches for a lobby matching DefineLobbySessionProp(null); the busy screen waits for
        /// the result and then calls EndFindLobbySession.
        /// </summary>
        void StartFindLobbySession()
        {
            try
            {
                IEnumerable<SignedInGamer> gamers = TournamentComponent.ChooseLocalGamer(ControllingPlayer.Value);

                NetworkSessionProperties prop = DefineLobbySessionProp(null);

                IAsyncResult result = NetworkSession.BeginFind(sessionType, gamers, prop, null, null);

                NetworkBusyScreen networkBusyScreen = new NetworkBusyScreen(result);

                networkBusyScreen.OperationCompleted += EndFindLobbySession;

                ScreenManager.AddScreen(networkBusyScreen, ControllingPlayer);
            }
            catch (Exception e)
            {
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(e);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }

        void EndFindLobbySession(object sender, OperationCompletedEventArgs e)
        {
            try
            {
                // With no lobbies found, a new one is created. Otherwise the lobby with open
                // public slots and the most gamers is joined, the first one winning ties; if none
                // has a free slot, a new lobby is created.
                availableSessions = NetworkSession.EndFind(e.AsyncResult);

                if (availableSessions.Count == 0)
                {
                    availableSessions.Dispose();
                    availableSessions = null;

                    StartCreateLobby();
                }
                else
                {
                    int maxGamerPlaying = -1;
                    AvailableNetworkSession maxSession = null;
                    foreach (AvailableNetworkSession ans in availableSessions)
                        if (ans.OpenPublicGamerSlots > 0 && ans.CurrentGamerCount > maxGamerPlaying)
                        {
                            maxGamerPlaying = ans.CurrentGamerCount;
                            maxSession = ans;
                        }

                    if (maxSession != null)
                        StartJoinLobby(maxSession);
                    else
                        StartCreateLobby();
                }
            }
            catch (Exception exc)
            {
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(exc);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }

        void StartCreateLobby()
        {
            try
            {
                // gamers[0] supplies the initiator tag that makes the new lobby carry a tournament
                // id, type and room size.
                List<SignedInGamer> gamers = TournamentComponent.ChooseLocalGamer(ControllingPlayer.Value);

                NetworkSessionProperties prop = DefineLobbySessionProp(gamers[0].Gamertag);

                // Uses OnLobbyCreated as a direct callback rather than a busy screen; the lobby
                // has TournamentComponent.MaxGamers slots and no private ones.
                NetworkSession.BeginCreate(sessionType, gamers, TournamentComponent.MaxGamers, 0, prop,
                    OnLobbyCreated, null);
            }
            catch (Exception e)
            {
                NetworkErrorScreen networkErrorScreen = new NetworkErrorScreen(e);
                ScreenManager.AddScreen(networkErrorScreen, ControllingPlayer);
            }
        }

        void StartJoinLobby(AvailableNetworkSession joinSession)
        {
            try
            {
                NetworkSession.BeginJoin(joinSession, OnLobbyJoined, null);
            }
            catch (Exception e)
            {
                NetworkErrorScreen networkErrorScreen = new NetworkErrorScreen(e);
                ScreenManager.AddScreen(networkErrorScreen, ControllingPlayer);
            }
        }

        void OnLobbyCreated(IAsyncResult asyncResult)
        {
            try
            {
                NetworkSession session = NetworkSession.EndCreate(asyncResult);
                // Host migration keeps the lobby alive if its host leaves.
                session.AllowHostMigration = true;

                // The session is registered with TournamentComponent before lobbySession is set,
                // which is what starts lobby processing in Update.
                TournamentComponent.Create(ScreenManager, session);

                lobbySession = session;
            }
            catch (Exception e)
            {
                NetworkErrorScreen networkErrorScreen = new NetworkErrorScreen(e);
                ScreenManager.AddScreen(networkErrorScreen, ControllingPlayer);
            }
        }

        void OnLobbyJoined(IAsyncResult asyncResult)
        {
            try
            {
                try
                {
                    NetworkSession session = NetworkSession.EndJoin(asyncResult);

                    TournamentComponent.Create(ScreenManager, session);

                    lobbySession = session;
                    // A gamer rejoining after a round queues the broadcast of its room result.
                    if (TournamentComponent.TournamentRound > 0)
                        sendResults = true;
                }
                catch (Exception e)
                {
                    NetworkErrorScreen networkErrorScreen = new NetworkErrorScreen(e);
                    ScreenManager.AddScreen(networkErrorScreen, ControllingPlayer);
                }
            }
            finally
            {
                // Find results are released whether or not the join succeeded.
                if (availableSessions != null)
                {
                    availableSessions.Dispose();
                    availableSessions = null;
                }
            }
        }

        /// <summary>
        /// Creates the room session with the room properties and waits on a busy screen that then
        /// calls EndCreateGameRoomSession.
        /// </summary>
        void StartCreateGameRoomSession()
        {
            try
            {
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(sessionType, ControllingPlayer.Value);

                NetworkSessionProperties prop = DefineGameRoomProp();

                IAsyncResult result = NetworkSession.BeginCreate(sessionType, gamers, NetworkSessionComponent.MaxGamers, 0, prop, null, null);

                NetworkBusyScreen networkBusyScreen = new NetworkBusyScreen(result);

                networkBusyScreen.OperationCompleted += EndCreateGameRoomSession;

                ScreenManager.AddScreen(networkBusyScreen, ControllingPlayer);
            }
            catch (Exception e)
            {
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(e);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }

        void EndCreateGameRoomSession(object sender, OperationCompletedEventArgs e)
        {
            try
            {
                NetworkSession session = NetworkSession.EndCreate(e.AsyncResult);
                // Join in progress lets room members who find the session late still enter it.
                session.AllowHostMigration = true;
                session.AllowJoinInProgress = true;

                NetworkSessionComponent.Create(ScreenManager, session);

                // Setting gameSession switches Update to watching this session, with
                // WaitToStartGame as the start delay.
                waitingTimer = WaitToStartGame;
                gameSession = session;
            }
            catch (Exception exc)
            {
                NetworkErrorScreen networkErrorScreen = new NetworkErrorScreen(exc);
                ScreenManager.AddScreen(networkErrorScreen, ControllingPlayer);
            }
        }

        /// <summary>
        /// Searches for the room matching DefineGameRoomProp; repeated by EndFindGameRoomSession
        /// while the timer lasts.
        /// </summary>
        void StartFindGameRoomSession()
        {
            try
            {
                IEnumerable<SignedInGamer> gamers = NetworkSessionComponent.ChooseGamers(sessionType, ControllingPlayer.Value);

                NetworkSessionProperties prop = DefineGameRoomProp();

                IAsyncResult result = NetworkSession.BeginFind(sessionType, gamers, prop, null, null);

                NetworkBusyScreen networkBusyScreen = new NetworkBusyScreen(result);

                networkBusyScreen.OperationCompleted += EndFindGameRoomSession;

                ScreenManager.AddScreen(networkBusyScreen, ControllingPlayer);
            }
            catch (Exception e)
            {
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(e);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }

        void EndFindGameRoomSession(object sender, OperationCompletedEventArgs e)
        {
            try
            {
                AvailableNetworkSessionCollection gameSessions = NetworkSession.EndFind(e.AsyncResult);

                // When the room is not there yet, the search restarts while waitingTimer is
                // positive; once it reaches zero no new search starts.
                if (gameSessions.Count == 0)
                {
                    gameSessions.Dispose();
                    gameSessions = null;

                    if (waitingTimer > 0)
                        StartFindGameRoomSession();
                }
                else
                {
                    // Joins the first match; the collection is kept in availableSessions until
                    // OnGameRoomSessionJoined releases it.
                    availableSessions = gameSessions;
                    NetworkSession.BeginJoin(gameSessions[0], OnGameRoomSessionJoined, null);
                }
            }
            catch (Exception exc)
            {
                NetworkErrorScreen errorScreen = new NetworkErrorScreen(exc);
                ScreenManager.AddScreen(errorScreen, ControllingPlayer);
            }
        }

        void OnGameRoomSessionJoined(IAsyncResult asyncResult)
        {
            try
            {
                try
                {
                    NetworkSession session = NetworkSession.EndJoin(asyncResult);

                    // Like the create path, registers the session and starts the WaitToStartGame
                    // delay.
                    NetworkSessionComponent.Create(ScreenManager, session);

                    waitingTimer = WaitToStartGame;
                    gameSession = session;
                }
                catch (Exception e)
                {
                    NetworkErrorScreen networkErrorScreen = new NetworkErrorScreen(e);
                    ScreenManager.AddScreen(networkErrorScreen, ControllingPlayer);
                }
            }
            finally
            {
                if (availableSessions != null)
                {
                    availableSessions.Dispose();
                    availableSessions = null;
                }
            }
        }

        LocalNetworkGamer GetLocalGamer()
        {
            // The first local gamer of the lobby, or null when not in a lobby.
            return (lobbySession != null) ? lobbySession.LocalGamers[0] : null;
        }

        /// <summary>
        /// Tournament record of the first local gamer, looked up by lobby id.
        /// </summary>
        TournamentGamer GetLocalTourGamer()
        {
            if (lobbySession == null)
                return null;
            return TournamentComponent.FindTournamentGamerById(lobbySession.LocalGamers[0].Id);
        }

        PacketWriter GetPacketWriter()
        {
            return ((BidWhistGame)ScreenManager.Game).PacketWriter;
        }

        /// <summary>
        /// Places the four bytes into one int, lobby id highest: id 3, room 10, create 1, count 4
        /// give 0x030A0104. UnpackCommand masks each byte, so values round-trip even when the top
        /// byte makes the int negative.
        /// </summary>
        int PackCommand(byte gamerLobbyId, byte gameRoomId, byte createFlag, byte numGamers)
        {
            return (gamerLobbyId << 24) | (gameRoomId << 16) | (createFlag << 8) | numGamers;
        }

        /// <summary>
        /// Inverse of PackCommand.
        /// </summary>
        void UnpackCommand(int command, out byte gamerLobbyId, out byte gameRoomId, out byte createFlag, out byte numGamers)
        {
            gamerLobbyId = (byte)((command >> 24) & 0xff);
            gameRoomId = (byte)((command >> 16) & 0xff);
            createFlag = (byte)((command >> 8) & 0xff);
            numGamers = (byte)((command) & 0xff);
        }

        /// <summary>
        /// Reports the local gamer's previous room result: Param1 is the previous room id and
        /// Param2 the RoomResult. A null recipient broadcasts it as a result; otherwise it is sent
        /// as a reply to that gamer only, and a spectator sends no reply.
        /// </summary>
        void SendGameResult(LocalNetworkGamer localGamer, NetworkGamer recipient)
        {
            TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerByTag(localGamer.Gamertag);
            if (tourGamer != null)
            {
                RoomResult result;
                if (tourGamer.PrevSpectated)
                    result = RoomResult.Spectated;
                else if (tourGamer.IsDefeated)
                    result = RoomResult.Defeated;
                else
                    result = RoomResult.Victorious;

                PlayerPackage.DescFlag desc;
                if (recipient == null)
                    desc = PlayerPackage.DescFlag.ResultTournamentGame;
                else
                {
                    if (result == RoomResult.Spectated)
                        return;
                    desc = PlayerPackage.DescFlag.ReplyResultTournamentGame;
                }
                int roomId = tourGamer.PrevRoomId;

                PlayerPackage package = new PlayerPackage(desc, roomId, (int)result);
                PacketWriter packetWriter = GetPacketWriter();
                package.WritePackage(packetWriter);
                if (recipient == null)
                    localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
                else
                    localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder, recipient);
            }
        }

        /// <summary>
        /// Applies a reported result to the room the sender was in; spectators' reports change
        /// nothing. A victory marks every non-spectating roommate as defeated by the sender, and a
        /// remote victory also records the current round as the sender's last round won.
        /// </summary>
        void ReceiveGameResult(NetworkGamer sender, PlayerPackage pp)
        {
            RoomResult result = (RoomResult)pp.Param2;
            if (result == RoomResult.Spectated)
                return;
            int roomId = pp.Param1;

            TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerById(sender.Id);
            LinkedList<TournamentGamer> list = TournamentComponent.FindTournamentGamersByRoomId(roomId, true);

            if (sender.IsLocal)
            {
                if (result == RoomResult.Victorious)
                {
                    foreach (TournamentGamer gamer in list)
                        if (gamer != tourGamer && !gamer.PrevSpectated)
                            gamer.DefeatedBy = tourGamer.Gamertag;
                }
            }
            else
            {
                if (result == RoomResult.Victorious)
                {
                    tourGamer.NumRoundsWon = TournamentComponent.TournamentRound;
                    foreach (TournamentGamer gamer in list)
                        if (gamer != tourGamer && !gamer.PrevSpectated)
                            gamer.DefeatedBy = tourGamer.Gamertag;
                }
                else
                {
                    if (tourGamer.IsDefeated == false)
                    {
                        foreach (TournamentGamer gamer in list)
                            if (gamer.NumRoundsWon == TournamentComponent.TournamentRound)
                            {
                                tourGamer.DefeatedBy = gamer.Gamertag;
                                break;
                            }
                        if (tourGamer.IsDefeated == false)
                            tourGamer.DefeatedBy = "";
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts the local force-start state as 1 or 0; the local copy is applied again on
        /// receipt like any other.
        /// </summary>
        void SendForceStart(LocalNetworkGamer localGamer)
        {
            TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerByTag(localGamer.Gamertag);
            if (tourGamer != null)
            {
                int value = tourGamer.ForceStart ? 1 : 0;
                PlayerPackage package = new PlayerPackage(PlayerPackage.DescFlag.ForceStart, value, -1);
                PacketWriter packetWriter = GetPacketWriter();
                package.WritePackage(packetWriter);
                localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
            }
        }

        /// <summary>
        /// Param1 of 1 means requested; any other value clears the request.
        /// </summary>
        void ReceiveForceStart(NetworkGamer sender, PlayerPackage package)
        {
            TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerById(sender.Id);
            if (tourGamer != null)
                tourGamer.ForceStart = (package.Param1 == 1);
        }

        /// <summary>
        /// Broadcasts the spectate target as the lobby id of the gamer with that tag, or -1 when
        /// there is no target or that gamer is no longer in the lobby.
        /// </summary>
        void SendSpectate(LocalNetworkGamer localGamer)
        {
            TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerByTag(localGamer.Gamertag);
            if (tourGamer != null)
            {
                int value = -1;
                string spectset = tourGamer.SpectatingOn;
                if (spectset != null)
                {
                    foreach (NetworkGamer gamer in lobbySession.AllGamers)
                        if (gamer.Gamertag == tourGamer.SpectatingOn)
                        {
                            value = gamer.Id;
                            break;
                        }
                }
                PlayerPackage package = new PlayerPackage(PlayerPackage.DescFlag.Spectate, value, -1);
                PacketWriter packetWriter = GetPacketWriter();
                package.WritePackage(packetWriter);
                localGamer.SendData(packetWriter, SendDataOptions.ReliableInOrder);
            }
        }

        /// <summary>
        /// Maps the received id back to a tag; an id with no tournament gamer clears the sender's
        /// spectate target.
        /// </summary>
        void ReceiveSpectate(NetworkGamer sender, PlayerPackage package)
        {
            TournamentGamer tourGamer = TournamentComponent.FindTournamentGamerById(sender.Id);
            if (tourGamer != null)
            {                
                TournamentGamer spectTourGamer = TournamentComponent.FindTournamentGamerById(package.Param1);
                if (spectTourGamer != null)
                    tourGamer.SpectatingOn = spectTourGamer.Gamertag;
                else
                    tourGamer.SpectatingOn = null;
            }
        }

        /// <summary>
        /// Draws this screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Lays gamers out in two columns of rows 30 pixels apart, starting at Y 120, and
            // slides them during screen transitions.
            IGraphicsAccess ga = ScreenManager;
            SpriteFont font = ga.MenuFont;

            Useful.BeginSpriteDraw(ga);

            // Squaring eases the motion: a transition position of 0.5 gives 0.25, a 64-pixel shift
            // while coming on.
            float animValue = (float)Math.Pow(TransitionPosition, 2);
            ArrayR<TournamentGamer> list = TournamentComponent.AllGamers;

            int numCols = 2;
            float colSpace = Resolution.VirtWidth / numCols;

            Vector2 position = new Vector2(colSpace / 2, 120);
            // Rows slide in from the left and slide out to the right.
            if (ScreenState == ScreenState.TransitionOn)
                position.X -= animValue * 256;
            else
                position.X += animValue * 512;

            int numReady = 0;
            int numForced = 0;

            int k = 0;
            for (int i = 0; i < list.Count; i++)
            {
                TournamentGamer tourGamer = list[i];
                DrawGamer(ga, font, tourGamer, position);
                // numReady counts gamers who can play, not ready ones, and is the denominator of
                // the force-start percentage.
                if (tourGamer.CanPlay)
                    numReady++;
                if (tourGamer.ForceStart)
                    numForced++;
                // After the second column the position returns to the first column and moves down
                // one row.
                if (k + 1 < numCols)
                {
                    k++;
                    position.X += colSpace;
                }
                else
                {
                    k = 0;
                    position.X -= (numCols -1) * colSpace;
                    position.Y += 30;
                }
            }

            string title = string.Format("{0} {1} ({2} Players/Room)", TournamentComponent.CrtTourType.ToString(), menuTitle, TournamentComponent.CrtTourNumGamersPerRoom);
            Useful.DrawStringCentered(ga, title, font, Resolution.VirtWidthOver2, titleLocationY - animValue * 100, TitleScale, GameScreen.TitleColor);

            if (numForced > 0)
            {
                // For example 2 requests among 4 playable gamers shows 50%.
                title = string.Format("Force start requested by {0} players ({1}%)", numForced, 100f * numForced / numReady);
                Useful.DrawStringCentered(ga, title, font, Resolution.VirtWidthOver2, titleLocationY + 30 - animValue * 100, FontScale, Color.Red);
            }

            Useful.EndSpriteDraw(ga);
        }

        /// <summary>
        /// Chooses each row's color and right-hand text: a selected real gamer shows the remove
        /// prompt in red, or the spectate prompt in green when the local gamer is defeated. The
        /// local gamer's row is highlighted, and a ready local gamer sees the force-start prompt.
        /// Otherwise the row shows the gamer's info string, with a ready icon while in the lobby
        /// and "vs" when opponents are set.
        /// </summary>
        void DrawGamer(IGraphicsAccess ga, SpriteFont font, TournamentGamer tourGamer, Vector2 position)
        {
            Color gamerColor;
            string playingInfo = null;
            bool resetMenuScroll;
            if (tourGamer.IsRealGamer)
            {
                if (selectedGamertag == tourGamer.Gamertag)
                {
                    TournamentGamer localTGamer = GetLocalTourGamer();
                    if (localTGamer != null)
                    {
                        if (!localTGamer.IsDefeated)
                        {
                            gamerColor = Color.Red;
                            playingInfo = Resources.RemoveGamer;
                        }
                        else
                        {
                            gamerColor = Color.Green;
                            playingInfo = "Spectate on";
                        }
                    }
                    else
                        gamerColor = GameScreen.EntryColor;
                    resetMenuScroll = false;
                }
                else
                {
                    // resetMenuScroll here only marks the local gamer's row so it gets the
                    // force-start prompt below.
                    NetworkGamer netGamer = tourGamer.Gamer;
                    if (netGamer.IsLocal)
                    {
                        resetMenuScroll = true;
                        gamerColor = GameScreen.SelectedEntryColor;
                    }
                    else
                    {
                        resetMenuScroll = false;
                        gamerColor = GameScreen.EntryColor;
                    }
                }
            }
            else
            {
                gamerColor = GameScreen.EntryColor;
                resetMenuScroll = false;
            }
            // Fades the row along with the screen transition.
            gamerColor *= TransitionAlpha;

            Texture2D texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons);

            ga.SpriteBatch.Draw(texture, position, GameScreen.GamerEntryRct, gamerColor, 0, GameScreen.GamerEntryOrigin, 1, SpriteEffects.None, 0);

            // The icon sits 242 pixels left of the row centre, and the name starts 24.6 pixels
            // further right (28 * 0.7 + 5).
            Vector2 iconPos = new Vector2(position.X - 250 + 8, position.Y);
            Vector2 origin = new Vector2(0, 14);

            Vector2 textPos = new Vector2(iconPos.X + IconWidth * IconScale + 5, position.Y);
            Useful.DrawStringCentered(ga, tourGamer.Gamertag, font, textPos.X, textPos.Y, FontScale, gamerColor, true);

            // The info text starts 133 pixels right of the row centre and is fitted into 218
            // pixels.
            textPos.X = position.X + 125 + 8;
            float maxSpace = 218;

            if (playingInfo != null)
            {
                Useful.DrawStringToFit(ga, playingInfo, font, textPos.X, textPos.Y, FontScale, gamerColor, maxSpace, true);
            }
            else if (lobbySession != null && tourGamer.IsReady)
            {
                if (resetMenuScroll)
                {
                    if (!tourGamer.ForceStart)
                        playingInfo = "Press again to demand a force start";
                    else
                        playingInfo = "Force start requested";
                }
                else
                    playingInfo = tourGamer.GetInfoString();
                Useful.DrawStringToFit(ga, playingInfo, font, textPos.X, textPos.Y, FontScale, gamerColor, maxSpace, true);

                Texture2D iconTex = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Ready);
                ga.SpriteBatch.Draw(iconTex, iconPos, null, Color.Lime * TransitionAlpha, 0, origin, IconScale, SpriteEffects.None, 0);
            }
            else
            {
                playingInfo = tourGamer.GetInfoString();
                Useful.DrawStringToFit(ga, playingInfo, font, textPos.X, textPos.Y, FontScale, gamerColor, maxSpace, true);
                if (tourGamer.CrtOpponents.Count > 0)
                    Useful.DrawStringCentered(ga, "vs", font, position, FontScale, gamerColor);
            }
        }
    }
}
