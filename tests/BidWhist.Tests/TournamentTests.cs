/*
 * Tests tournament play, with the game's TournamentScreen on one side and sessions created or
 * joined by the test as a second gamer on the other. TournamentComponent keeps static state: the
 * tournament id, round, type and gamer list, which the constructor resets before each test.
 * Sessions are told apart by property slots that Props fills by index: slot 0 is the session kind
 * (lobby, game or game room) and slot 1 the tournament id, as the searches show. Finish and Find
 * run host frames and a pump action, so the test's own session keeps processing traffic while the
 * host's answers. Later tests follow a tournament from lobby to game rooms to results.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace BidWhist.Tests
{
    /// <summary>The game's TournamentScreen, and a second gamer's sessions joined over loopback in the test.</summary>
    public class TournamentTests
    {
        public TournamentTests()
        {
            // xUnit builds a new instance for each test, so this reset runs before every test;
            // without it one test's id, round or gamers would leak into the next.
            TournamentComponent.CrtTourId = 0;
            TournamentComponent.TournamentRound = 0;
            TournamentComponent.AllGamers.Clear();
        }

        static T Finish<T>(GameHost host, Action pump, IAsyncResult result, Func<IAsyncResult, T> end)
        {
            // pump updates any session owned by the test, which otherwise would not answer.
            Assert.True(host.RunUntil(() => { pump(); return result.IsCompleted; }, 20));
            return end(result);
        }

        static NetworkSessionProperties Props(params int?[] slots)
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            // Slot i takes the i-th argument, and a null leaves that slot unset; for example,
            // Props(room kind, lobbyId, null, null, room) sets slots 0, 1 and 4 only.
            for (int i = 0; i < slots.Length; i++) properties[i] = slots[i];
            return properties;
        }

        static AvailableNetworkSessionCollection Find(GameHost host, Action pump, NetworkSessionProperties search)
        {
            return Finish(host, pump, NetworkSession.BeginFind(NetworkSessionType.SystemLink, Gamer.SignedInGamers, search, null, null),
                NetworkSession.EndFind);
        }

        static NetworkSession Lobby(TournamentScreen screen)
        {
            // The screen's lobby session stays null until one is created or joined.
            return (NetworkSession)GameHost.Field(screen, "lobbySession");
        }

        /// <summary>The game hosting a generic tournament, as the Create generic entry starts it.</summary>
        static TournamentScreen CreateTournament(GameHost host)
        {
            // A generic tournament for 4 gamers; the search below reads the 4 back from the
            // session's TournamentGamers slot.
            TournamentScreen screen = host.Open<TournamentScreen>(new LobbyBackgroundScreen(),
                new TournamentScreen(NetworkSessionType.SystemLink, SessionTournamentType.Generic, 4));
            Assert.True(host.RunUntil(() => Lobby(screen) != null, 20));
            return screen;
        }

        [Fact]
        public void ACreatedTournamentIsFoundByATournamentSearchOnly()
        {
            using (GameHost host = new GameHost())
            {
                // A leftover gamer is added first, to check that creating a tournament clears the
                // list.
                TournamentGamer stale = new TournamentGamer(null);   // from an earlier tournament
                TournamentComponent.AllGamers.Add(stale);
                TournamentScreen screen = CreateTournament(host);
                Assert.True(TournamentComponent.IsTournamentOn);
                Assert.True(Lobby(screen).IsHost);
                Assert.DoesNotContain(stale, TournamentComponent.AllGamers);

                int lobby = (int)NetworkSessionMenu.NowPlaying.TournamentLobby;
                // Searching on slot 0 alone for the lobby kind finds the new tournament lobby.
                AvailableNetworkSessionCollection found = Find(host, () => { }, Props(lobby));
                Assert.Equal(1, found.Count);
                Assert.Equal(TournamentComponent.CrtTourId, found[0].SessionProperties[(int)SessionProp.TournamentId]);
                Assert.Equal((int)SessionTournamentType.Generic, found[0].SessionProperties[(int)SessionProp.TournamentType]);
                Assert.Equal(4, found[0].SessionProperties[(int)SessionProp.TournamentGamers]);

                // A plain session search (slot 0 is 0) and another tournament's id find nothing.
                Assert.Equal(0, Find(host, () => { }, Props(0)).Count);
                Assert.Equal(0, Find(host, () => { }, Props(lobby, TournamentComponent.CrtTourId + 1)).Count);

                // Leaving asks first, then ends the tournament and goes back to the session menu.
                screen.HandleInput(GameHost.Press(Keys.Escape));
                Assert.True(host.RunUntil(() => host.Top<MessageBoxScreen>() != null, 5));
                host.Top<MessageBoxScreen>().HandleInput(GameHost.Press(Keys.Enter));
                Assert.True(host.RunUntil(() => host.Top<CreateOrFindSessionScreen>() != null, 10));
                Assert.False(TournamentComponent.IsTournamentOn);
            }
        }

        [Fact]
        public void ATournamentIsFoundListedAndJoined()
        {
            using (GameHost host = new GameHost())
            using (NetworkSession other = Finish(host, () => { }, NetworkSession.BeginCreate(NetworkSessionType.SystemLink,
                new[] { new SignedInGamer("Bob", PlayerIndex.Two) }, 30, 0, Props((int)NetworkSessionMenu.NowPlaying.TournamentLobby, 4242, (int)SessionTournamentType.Exclusive, 4),
                null, null), NetworkSession.EndCreate))
            {
                Action pump = () => other.Update();
                // Waiting for the main menu lets the intro finish before the tournament menu is
                // loaded.
                Assert.True(host.RunUntil(() => { pump(); return host.Top<MainMenuScreen>() != null; }, 20));
                LoadingScreen.Load(host.Screens, false, PlayerIndex.One, new LobbyBackgroundScreen(),
                    new CreateFindTournamentScreen(NetworkSessionType.SystemLink));
                Assert.True(host.RunUntil(() => { pump(); return host.Top<CreateFindTournamentScreen>() != null; }, 10));

                CreateFindTournamentScreen menu = host.Top<CreateFindTournamentScreen>();
                menu.HandleInput(GameHost.Press(Keys.Down));
                // An empty input between the two Down presses makes the second a fresh press; the
                // two Downs reach the entry that opens JoinTournamentScreen.
                menu.HandleInput(new InputState());
                menu.HandleInput(GameHost.Press(Keys.Down));
                menu.HandleInput(new InputState());
                menu.HandleInput(GameHost.Press(Keys.Enter));
                Assert.True(host.RunUntil(() => { pump(); return host.Top<JoinTournamentScreen>() != null; }, 20));
                // Enter joins the first listed tournament.
                host.Top<JoinTournamentScreen>().HandleInput(GameHost.Press(Keys.Enter));

                Assert.True(host.RunUntil(() => { pump(); return host.Top<TournamentScreen>() != null && Lobby(host.Top<TournamentScreen>()) != null; }, 20));
                // Joining takes the tournament's id and type from the found session's properties.
                Assert.Equal(4242, TournamentComponent.CrtTourId);
                Assert.Equal(SessionTournamentType.Exclusive, TournamentComponent.CrtTourType);
                // Both the joiner and Bob are tracked as tournament gamers.
                Assert.True(host.RunUntil(() => { pump(); return TournamentComponent.AllGamers.Count == 2; }, 5));
                Assert.Equal(2, other.AllGamers.Count);
            }
        }

        [Fact]
        public void BackFromAGameWithEveryLobbyFullANewLobbyIsOpened()
        {
            // This stands for a return from round 1 of tournament 4242, where the only session
            // with that id is a game holding at most one gamer, so no lobby can be joined.
            TournamentComponent.CrtTourId = 4242;
            TournamentComponent.TournamentRound = 1;
            using (GameHost host = new GameHost())
            using (NetworkSession full = Finish(host, () => { }, NetworkSession.BeginCreate(NetworkSessionType.SystemLink,
                new[] { new SignedInGamer("Bob", PlayerIndex.Two) }, 1, 0, Props((int)NetworkSessionMenu.NowPlaying.TournamentGame, 4242),
                null, null), NetworkSession.EndCreate))
            {
                // Built without a type or gamer count, the screen looks for the tournament's
                // lobby; finding none to join, it hosts one, as the IsHost check shows.
                TournamentScreen screen = host.Open<TournamentScreen>(new LobbyBackgroundScreen(), new TournamentScreen(NetworkSessionType.SystemLink));
                Assert.True(host.RunUntil(() => { full.Update(); return Lobby(screen) != null; }, 20));
                Assert.True(Lobby(screen).IsHost);
            }
        }

        [Fact]
        public void TheHostStartsTheGamesAndItsGamersMoveIntoAGameRoom()
        {
            using (GameHost host = new GameHost())
            {
                TournamentScreen screen = CreateTournament(host);
                // The lobby id is kept so the game room can be searched for later.
                int lobbyId = TournamentComponent.CrtTourId;
                AvailableNetworkSession lobby = Find(host, () => { }, Props((int)NetworkSessionMenu.NowPlaying.TournamentLobby))[0];
                NetworkSession other = host.JoinAs(lobby, "Bob");
                Assert.True(host.RunUntil(() => { other.Update(); return TournamentComponent.AllGamers.Count == 2; }, 5));

                // Both ready: the host sends each gamer its room, then the start.
                other.LocalGamers[0].IsReady = true;
                // With Bob ready, the host's Enter starts the games.
                screen.HandleInput(GameHost.Press(Keys.Enter));
                PacketReader reader = new PacketReader();
                int room = -1;
                bool started = false;
                Assert.True(host.RunUntil(() =>
                {
                    other.Update();
                    while (other.LocalGamers[0].IsDataAvailable)
                    {
                        NetworkGamer sender;
                        other.LocalGamers[0].ReceiveData(reader, out sender);
                        byte flag = reader.ReadByte();
                        int command = reader.ReadInt32();
                        // Flag 0 carries a room assignment: the gamer id in the top 8 bits and the
                        // room in the next 8, so (5 << 24) | (12 << 16) means gamer 5 goes to room
                        // 12; flag 1 is the start.
                        if (flag == 0 && (command >> 24) == other.LocalGamers[0].Id) room = (command >> 16) & 0xff;
                        if (flag == 1) started = true;
                    }
                    return started;
                }, 10));
                // Bob must have received a room assignment, and it is not 0.
                Assert.True(room > 0);
                // Bob leaves the lobby before looking for his room.
                other.Dispose();

                // The host made the room's session; the other gamer finds it by its room and joins.
                NetworkSessionProperties roomSearch = Props((int)NetworkSessionMenu.NowPlaying.TournamentGameRoom, lobbyId, null, null, room);
                AvailableNetworkSessionCollection rooms = null;
                // The host creates the room's session over frames, so the search is repeated until
                // it appears.
                Assert.True(host.RunUntil(() => (rooms = Find(host, () => { }, roomSearch)).Count == 1, 20));
                NetworkSession gameRoom = host.JoinAs(rooms[0], "Bob");

                // The game starts once Bob is in the room.
                Assert.True(host.RunUntil(() => { gameRoom.Update(); return host.Top<GameplayScreen>() != null; }, 20));
                Assert.Equal(NetworkSessionState.Playing, gameRoom.SessionState);
                Assert.Equal(2, gameRoom.AllGamers.Count);
                gameRoom.Dispose();
            }
        }

        [Fact]
        public void ResultsComeBackToTheLobbyUntilAWinnerIsShown()
        {
            using (GameHost host = new GameHost())
            {
                TournamentScreen screen = CreateTournament(host);
                AvailableNetworkSession lobby = Find(host, () => { }, Props((int)NetworkSessionMenu.NowPlaying.TournamentLobby))[0];
                using (NetworkSession bob = host.JoinAs(lobby, "Bob"))
                {
                    Assert.True(host.RunUntil(() => { bob.Update(); return TournamentComponent.AllGamers.Count == 2; }, 5));
                    // Both gamers are looked up by gamertag in the tournament list.
                    TournamentGamer hostGamer = TournamentComponent.FindTournamentGamerByTag(Lobby(screen).Host.Gamertag);
                    TournamentGamer bobGamer = TournamentComponent.FindTournamentGamerByTag("Bob");

                    // After the first round, played by both in room 10, Bob reports his victory.
                    TournamentComponent.TournamentRound = 1;
                    // Setting round 1 and the same previous room 10 makes the host attribute the
                    // result to the game the two played against each other.
                    hostGamer.PrevRoomId = bobGamer.PrevRoomId = 10;
                    PacketWriter writer = new PacketWriter();
                    // Packet layout: command byte 2, the room 10, then result 2.
                    writer.Write((byte)2);   // ResultTournamentGame
                    writer.Write(10);
                    writer.Write(2);         // Victorious
                    bob.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);

                    // With only two gamers, one win ends the tournament: Bob is the winner, the
                    // host is defeated by him, and the screen marks the tournament over.
                    Assert.True(host.RunUntil(() => { bob.Update(); return bobGamer.CrtState == TournamentGamer.State.Winner; }, 10));
                    Assert.Equal("Defeated by Bob", hostGamer.GetInfoString());
                    Assert.Equal(1, bobGamer.NumRoundsWon);
                    Assert.Equal("Tournament Winner!", bobGamer.GetInfoString());
                    Assert.True((bool)GameHost.Field(screen, "tournamentIsOver"));
                }
            }
        }

        [Fact]
        public void AGamesResultMovesTheTournamentOn()
        {
            // No session is needed here, since gamers are made without a network gamer.
            TournamentGamer alice = new TournamentGamer(null), ai = new TournamentGamer(null);
            TournamentComponent.AllGamers.Add(alice);
            TournamentComponent.AllGamers.Add(ai);
            // Sharing room 10 makes matching pair them as opponents.
            alice.CrtRoomId = ai.CrtRoomId = 10;

            // Matching moves the round from 0, set by the constructor, to 1.
            TournamentComponent.MatchTournamentGamers();
            Assert.Equal(1, TournamentComponent.TournamentRound);
            Assert.Equal(1, alice.CrtOpponents.Count);

            // The local gamer's result: a loss records who won, a win the round reached.
            TournamentComponent.SetTournamentGameResult("someone else", null, alice.Gamertag);
            // A result with someone else as winner is a loss for the local gamer, so alice can no
            // longer play.
            Assert.False(alice.CanPlay);
            Assert.Equal("Defeated by someone else", alice.GetInfoString());
            // Winning counts a round won.
            TournamentComponent.SetTournamentGameResult(alice.Gamertag, null, alice.Gamertag);
            Assert.Equal(1, alice.NumRoundsWon);
        }
    }
}
