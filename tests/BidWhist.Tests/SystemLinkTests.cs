/*
 * Tests system-link play by driving the host game's screens with simulated key presses, while the
 * test itself creates, finds and joins sessions as a second copy would. Finish wraps each
 * Begin/End pair and keeps running host frames until the operation completes, so the game's own
 * session can answer. CreateSession and Join put the host in its lobby and attach a client, and
 * HostSession reads the session the game registers as a service. InNetworkGame starts a game with
 * one client and builds a second PlayTable on the client session. Each test then updates both
 * sessions and both tables in turn, and checks what each side reaches.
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
    /// <summary>The game as host, and a second copy's session joined over loopback in the test.</summary>
    public class SystemLinkTests
    {
        /// <summary>Waits for an async operation, running the host's frames meanwhile.</summary>
        static T Finish<T>(GameHost host, IAsyncResult result, Func<IAsyncResult, T> end)
        {
            // Polling through RunUntil, rather than blocking, keeps the host game running, so a
            // session it owns can answer the find or join; if nothing completes in time, the
            // assertion fails before end is called.
            Assert.True(host.RunUntil(() => result.IsCompleted, 20));
            // end is the matching End method, such as NetworkSession.EndJoin, so an error from the
            // operation is thrown here; JoinErrorsAreRefusedAndShownByTheirCause catches it with
            // Assert.Throws.
            return end(result);
        }

        /// <summary>The host game in its lobby after Create session, as the menus take it there.</summary>
        static LobbyScreen CreateSession(GameHost host)
        {
            // Enter acts on the menu's initially selected entry; the lobby wait below shows that
            // this entry creates a session.
            host.Open<CreateOrFindSessionScreen>(new LobbyBackgroundScreen(), new CreateOrFindSessionScreen(NetworkSessionType.SystemLink))
                .HandleInput(GameHost.Press(Keys.Enter));
            // Creating is asynchronous, so the lobby only appears after frames have run.
            Assert.True(host.RunUntil(() => host.Top<LobbyScreen>() != null, 20));
            return host.Top<LobbyScreen>();
        }

        static NetworkSession Join(GameHost host, string gamertag = null)
        {
            // Slot GameMode set to 0 matches a plain session; the tournament tests show that other
            // values in that slot mark tournament sessions.
            NetworkSessionProperties search = new NetworkSessionProperties();
            search[(int)SessionProp.GameMode] = 0;
            AvailableNetworkSessionCollection found = Finish(host,
                NetworkSession.BeginFind(NetworkSessionType.SystemLink, Gamer.SignedInGamers, search, null, null), NetworkSession.EndFind);
            // found[0] below relies on exactly one session answering on loopback.
            Assert.Equal(1, found.Count);
            // Without a gamertag the signed-in gamers join through BeginJoin; with one, the join
            // goes through host.JoinAs under that gamertag.
            NetworkSession session = gamertag == null ? Finish(host, NetworkSession.BeginJoin(found[0], null, null), NetworkSession.EndJoin)
                : host.JoinAs(found[0], gamertag);
            // One host frame and then a client update let both sides take in the join, so callers
            // can count gamers on either side right away.
            host.Game.RunOneFrame();
            session.Update();
            return session;
        }

        static NetworkSession HostSession(GameHost host)
        {
            // The game registers its current NetworkSession as a service; GetService gives null
            // when none is registered.
            return (NetworkSession)host.Game.Services.GetService(typeof(NetworkSession));
        }

        [Fact]
        public void FoundSessionsAreListedAndOneIsJoined()
        {
            using (GameHost host = new GameHost())
            {
                CreateOrFindSessionScreen menu = host.Open<CreateOrFindSessionScreen>(new LobbyBackgroundScreen(),
                    new CreateOrFindSessionScreen(NetworkSessionType.SystemLink));
                // Down moves the selection to the second entry, which the message box below shows
                // is the search.
                menu.HandleInput(GameHost.Press(Keys.Down));

                // With no session about, the search says so.
                menu.HandleInput(GameHost.Press(Keys.Enter));
                // Nothing has been created yet, so the search completes empty and a message box
                // reports it.
                Assert.True(host.RunUntil(() => host.Top<MessageBoxScreen>() != null, 20));
                Assert.Equal(Resources.NoSessionsFound, GameHost.Field(host.Top<MessageBoxScreen>(), "message"));
                host.Top<MessageBoxScreen>().HandleInput(GameHost.Press(Keys.Enter));
                // Dismissing the box leaves the menu on the search entry, since the next Enter
                // searches again and lists a session.
                Assert.True(host.RunUntil(() => host.Top<MessageBoxScreen>() == null, 5));

                NetworkSessionProperties properties = new NetworkSessionProperties();
                properties[(int)SessionProp.GameMode] = 0;
                // The test hosts its own session as Bob on PlayerIndex.Two, with up to 4 gamers,
                // no private slots and GameMode 0, so the menu's search matches it.
                IAsyncResult create = NetworkSession.BeginCreate(NetworkSessionType.SystemLink,
                    new[] { new SignedInGamer("Bob", PlayerIndex.Two) }, 4, 0, properties, null, null);
                using (NetworkSession other = Finish(host, create, NetworkSession.EndCreate))
                {
                    menu.HandleInput(GameHost.Press(Keys.Enter));
                    // other only processes network traffic when it is updated, so it is pumped on
                    // every poll for the search and the join to be answered.
                    Assert.True(host.RunUntil(() => { other.Update(); return host.Top<JoinSessionScreen>() != null; }, 20));
                    // Enter joins the first listed session.
                    host.Top<JoinSessionScreen>().HandleInput(GameHost.Press(Keys.Enter));
                    Assert.True(host.RunUntil(() => { other.Update(); return host.Top<LobbyScreen>() != null; }, 20));
                    // Bob plus the joining host game; Bob's session is the host of the session the
                    // game now holds.
                    Assert.Equal(2, other.AllGamers.Count);
                    Assert.Equal("Bob", HostSession(host).Host.Gamertag);
                }
            }
        }

        [Fact]
        public void AHostAloneForcesTheStartAndTheAIFillsTheSeats()
        {
            using (GameHost host = new GameHost())
            {
                LobbyScreen lobby = CreateSession(host);
                // The first Enter marks the local gamer ready, as the next line checks.
                lobby.HandleInput(GameHost.Press(Keys.Enter));
                Assert.True(HostSession(host).LocalGamers[0].IsReady);
                // A second Enter, with no other gamer ready, asks to force the start.
                lobby.HandleInput(GameHost.Press(Keys.Enter));
                Assert.True(host.RunUntil(() => host.Top<MessageBoxScreen>() != null, 5));
                // The message is the confirmation text followed by the usage help.
                Assert.Equal(Resources.ConfirmForceStartGame + Resources.MessageBoxUsage, GameHost.Field(host.Top<MessageBoxScreen>(), "message"));
                host.Top<MessageBoxScreen>().HandleInput(GameHost.Press(Keys.Enter));

                Assert.True(host.RunUntil(() => host.Top<GameplayScreen>() != null, 10));
                PlayTable table = (PlayTable)GameHost.Field(host.Top<GameplayScreen>(), "playTable");
                // Seats are filled over frames, so the test waits until all 4 exist.
                Assert.True(host.RunUntil(() => ((ArrayR<Player>)GameHost.Field(table, "players")).Count == 4, 10));
                // Only the host's own seat has a Gamer; the other three are played by the AI.
                Assert.Equal(1, ((ArrayR<Player>)GameHost.Field(table, "players")).Count(p => p.Gamer != null));
            }
        }

        [Fact]
        public void BothReadyInTheLobbyStartsTheGame()
        {
            using (GameHost host = new GameHost())
            {
                LobbyScreen lobby = CreateSession(host);
                using (NetworkSession client = Join(host))
                {
                    Assert.Equal(2, HostSession(host).AllGamers.Count);
                    Assert.Equal(2, client.AllGamers.Count);
                    // The client sees a remote host, so the two sides are separate session
                    // objects.
                    Assert.True(client.Host.IsHost && !client.Host.IsLocal);

                    // The client readies itself directly; the host's Enter readies the host, and
                    // with both ready the game starts with no confirmation box, unlike the lone
                    // host case.
                    client.LocalGamers[0].IsReady = true;
                    lobby.HandleInput(GameHost.Press(Keys.Enter));
                    Assert.True(host.RunUntil(() => host.Top<GameplayScreen>() != null, 10));
                    // The client learns of the start only once it processes traffic.
                    client.Update();
                    Assert.Equal(NetworkSessionState.Playing, client.SessionState);
                }
            }
        }

        /// <summary>Runs the test once the host has started the game with one joined client, whose
        /// table stands for its own copy's.</summary>
        static void InNetworkGame(Action<GameHost, NetworkSession, GameplayScreen, PlayTable, PlayTable> test)
        {
            using (GameHost host = new GameHost())
            {
                // Only the session matters here, so the lobby screen returned is not kept.
                CreateSession(host);
                using (NetworkSession client = Join(host))
                {
                    // StartGame is called directly, skipping the lobby's ready flow.
                    HostSession(host).StartGame();
                    Assert.True(host.RunUntil(() => host.Top<GameplayScreen>() != null, 10));
                    client.Update();
                    GameplayScreen gameplay = host.Top<GameplayScreen>();
                    // A table built on the client session with PlayerIndex.One plays the client's
                    // side; PrepareStartGame must run before it is updated, and it is disposed
                    // after the test body.
                    PlayTable clientTable = new PlayTable(host.Screens, client, PlayerIndex.One);
                    clientTable.PrepareStartGame();
                    test(host, client, gameplay, (PlayTable)GameHost.Field(gameplay, "playTable"), clientTable);
                    clientTable.Dispose();
                }
            }
        }

        [Fact]
        public void ANetworkRoundEndsTheSameOnBothCopies()
        {
            InNetworkGame((host, client, gameplay, hostTable, clientTable) =>
            {
                TimeSpan step = TimeSpan.FromSeconds(0.25), total = TimeSpan.Zero;
                // A round is over only when both tables have reached RoundOver; the iteration cap
                // bounds the run.
                for (int i = 0; i < 40000 && !(RoundOver(hostTable) && RoundOver(clientTable)); i++)
                {
                    total += step;
                    // Each session is updated before its table, so packets that arrived are
                    // handled before the table moves on.
                    HostSession(host).Update();
                    // A table stops being updated once its round is over, so its final scores stay
                    // in place for the comparison.
                    if (!RoundOver(hostTable)) gameplay.Update(new GameTime(total, step), false, false);
                    client.Update();
                    if (!RoundOver(clientTable)) clientTable.Update(0.25f);
                    // The sleep gives loopback packets time to pass between the two copies.
                    System.Threading.Thread.Sleep(1);
                }

                Assert.True(RoundOver(hostTable) && RoundOver(clientTable));
                // Equal strings mean every seat, in order, has the same gamertag, books and team
                // score on both copies.
                Assert.Equal(Scores(hostTable), Scores(clientTable));

                // Voice settings, from the pause menu: muting the other gamer is sent to it.
                host.Screens.AddScreen(new VoiceSettingsScreen(HostSession(host), hostTable.GetMutedGamer, hostTable.MuteGamer), PlayerIndex.One);
                // Enter acts on the gamer selected on the voice settings screen, which calls
                // hostTable.MuteGamer; the poll below shows that the mute reaches the client.
                host.Top<VoiceSettingsScreen>().HandleInput(GameHost.Press(Keys.Enter));
                bool mutedByHim = false, mutedByMe;
                Assert.True(host.RunUntil(() =>
                {
                    client.Update();
                    clientTable.Update(0.02f);
                    // For the host's id, mutedByHim tells whether the host muted this gamer; only
                    // that flag is waited for.
                    clientTable.GetMutedGamer(client.Host.Id, out mutedByHim, out mutedByMe);
                    return mutedByHim;
                }, 5));
            });
        }

        [Fact]
        public void TwoCardsQueuedFromOneSeatArePlayedOnePerTurn()
        {
            InNetworkGame((host, client, gameplay, hostTable, clientTable) =>
            {
                // The other copy plays until the tricks begin; then two of its cards arrive at once.
                Player seat = null;
                // before is the seat's card count when the two cards are queued; the loop ends at
                // the first change of that count.
                int before = 0;
                TimeSpan step = TimeSpan.FromSeconds(0.25), total = TimeSpan.Zero;
                for (int i = 0; i < 40000 && (seat == null || seat.NumCards == before); i++)
                {
                    total += step;
                    System.Threading.Thread.Sleep(1);   // time for the packets between the copies
                    HostSession(host).Update();
                    gameplay.Update(new GameTime(total, step), false, false);
                    client.Update();
                    // Once the cards are sent, the client table is no longer updated, so it cannot
                    // play the seat by itself and only the two queued packets act on it.
                    if (seat != null) continue;
                    // Until tricks begin, the client table plays its seat normally, including its
                    // bids.
                    if (GameHost.Field(hostTable, "playPhase").ToString() != "Main")
                    {
                        clientTable.Update(0.25f);
                        continue;
                    }
                    // The seat whose gamer is not local to the host is the client's.
                    seat = ((ArrayR<Player>)GameHost.Field(hostTable, "players")).First(p => p.Gamer != null && !p.Gamer.IsLocal);
                    before = seat.NumCards;
                    // A card is sent as its index in the host table's cards array.
                    Card[] cards = (Card[])GameHost.Field(hostTable, "cards");
                    for (int c = 0; c < 2; c++)
                    {
                        PacketWriter writer = new PacketWriter();
                        // Packet layout: command byte 3, the card's index, then a trailing -1.
                        writer.Write((byte)3);   // PlaceCard
                        // GetCard(0) and GetCard(1) are the seat's first two cards, both sent
                        // before the host handles either.
                        writer.Write(Array.IndexOf(cards, seat.GetCard(c)));
                        writer.Write(-1);
                        // ReliableInOrder makes both packets arrive, in order, so the host sees
                        // two queued plays from one seat.
                        client.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);
                    }
                }

                // The loop stops at the first change in card count, so this checks that the change
                // was one card, not two.
                Assert.Equal(before - 1, seat.NumCards);
            });
        }

        /// <summary>
        /// The state field's type is private to the table, so it is compared by its name.
        /// </summary>
        static bool RoundOver(PlayTable table) { return GameHost.Field(table, "state").ToString() == "RoundOver"; }

        static string Scores(PlayTable table)
        {
            ArrayR<Player> players = (ArrayR<Player>)GameHost.Field(table, "players");
            // Each seat becomes gamertag:books/score, for example "Bob:6/2", joined with commas.
            return string.Join(",", players.Select(p => p.Gamertag + ":" + p.NumBooksWon + "/" + p.TeamScore));
        }

        [Fact]
        public void AGamerLeavingMidRoundHandsItsSeatToTheAI()
        {
            using (GameHost host = new GameHost())
            {
                CreateSession(host);
                // Not in a using block, because the client is disposed by hand below to leave
                // mid-round.
                NetworkSession client = Join(host);
                HostSession(host).StartGame();
                Assert.True(host.RunUntil(() => host.Top<GameplayScreen>() != null, 10));
                PlayTable hostTable = (PlayTable)GameHost.Field(host.Top<GameplayScreen>(), "playTable");
                PlayTable clientTable = new PlayTable(host.Screens, client, PlayerIndex.One);
                clientTable.PrepareStartGame();
                // The client table is updated while waiting, so the round can get past the deal to
                // Playing.
                Assert.True(host.RunUntil(() => { client.Update(); clientTable.Update(0.02f); return GameHost.Field(hostTable, "state").ToString() == "Playing"; }, 20));

                ArrayR<Player> players = (ArrayR<Player>)GameHost.Field(hostTable, "players");
                Player seat = players.First(p => p.Gamer != null && !p.Gamer.IsLocal);
                // Disposing the client's table and session makes its gamer leave in the middle of
                // the round.
                clientTable.Dispose();
                client.Dispose();

                // The host notices the departure over frames, marks the seat abandoned and renames
                // it to the AI substitute.
                Assert.True(host.RunUntil(() => seat.Abandoned, 10));
                Assert.Equal(Resources.AISubstitute, seat.Gamertag);
                Assert.Equal(1, HostSession(host).AllGamers.Count);
            }
        }

        [Fact]
        public void RemovedLeftAndEndedSessionsSayWhy()
        {
            using (GameHost host = new GameHost())
            {
                LobbyScreen lobby = CreateSession(host);
                using (NetworkSession client = Join(host, "Bob"))
                {
                    NetworkSessionEndReason? reason = null;
                    // The handler is raised during client.Update, which the polls below call.
                    client.SessionEnded += (s, e) => reason = e.EndReason;

                    // The host highlights the other gamer and confirms its removal.
                    lobby.HandleInput(GameHost.Press(Keys.Down));
                    lobby.HandleInput(GameHost.Press(Keys.Enter));
                    Assert.True(host.RunUntil(() => host.Top<MessageBoxScreen>() != null, 5));
                    host.Top<MessageBoxScreen>().HandleInput(GameHost.Press(Keys.Enter));

                    Assert.True(host.RunUntil(() => { client.Update(); return reason != null; }, 10));
                    Assert.Equal(NetworkSessionEndReason.RemovedByHost, reason);
                    Assert.Equal(NetworkSessionState.Ended, client.SessionState);
                    // The host's own count drops back to just itself.
                    Assert.True(host.RunUntil(() => HostSession(host).AllGamers.Count == 1, 5));
                }

                // A fresh client joins the same host session.
                using (NetworkSession client = Join(host))
                {
                    NetworkSessionEndReason? reason = null;
                    client.SessionEnded += (s, e) => reason = e.EndReason;
                    // Disposing the host's session ends it, and the client is told that the host
                    // ended it.
                    HostSession(host).Dispose();
                    Assert.True(host.RunUntil(() => { client.Update(); return reason != null; }, 10));
                    Assert.Equal(NetworkSessionEndReason.HostEndedSession, reason);
                }
            }
        }

        [Fact]
        public void JoinErrorsAreRefusedAndShownByTheirCause()
        {
            using (GameHost host = new GameHost())
            {
                CreateSession(host);
                // Properties with no slot set match any session, so the lobby is found.
                NetworkSessionProperties any = new NetworkSessionProperties();
                AvailableNetworkSession available = Finish(host,
                    NetworkSession.BeginFind(NetworkSessionType.SystemLink, Gamer.SignedInGamers, any, null, null), NetworkSession.EndFind)[0];

                // Once the game has started, the session refuses new joins.
                HostSession(host).StartGame();
                NetworkSessionJoinException error = Assert.Throws<NetworkSessionJoinException>(() =>
                    Finish(host, NetworkSession.BeginJoin(available, null, null), NetworkSession.EndJoin));
                Assert.Equal(NetworkSessionJoinError.SessionNotJoinable, error.JoinError);
                // NetworkErrorScreen picks its message from the join error.
                Assert.Equal(Resources.ErrorSessionNotJoinable, GameHost.Field(new NetworkErrorScreen(error), "message"));

                // A playing session is not listed by a search either, and a gone one is not found.
                Assert.Equal(0, Finish(host, NetworkSession.BeginFind(NetworkSessionType.SystemLink, Gamer.SignedInGamers, any, null, null), NetworkSession.EndFind).Count);
                // After disposal, the listing found earlier points at a session that no longer
                // exists.
                HostSession(host).Dispose();
                error = Assert.Throws<NetworkSessionJoinException>(() =>
                    Finish(host, NetworkSession.BeginJoin(available, null, null), NetworkSession.EndJoin));
                Assert.Equal(NetworkSessionJoinError.SessionNotFound, error.JoinError);
                // SessionFull is checked with a constructed exception, since no full session is
                // made here.
                Assert.Equal(Resources.ErrorSessionFull,
                    GameHost.Field(new NetworkErrorScreen(new NetworkSessionJoinException(NetworkSessionJoinError.SessionFull)), "message"));
            }
        }
    }
}
