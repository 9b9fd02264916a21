using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;


namespace BidWhist
{
    /// <summary>
    /// The lobby screen is a shell for the session object that shows the status of the network
    /// connection. Players mark themselves as ready, and the game starts once everyone is ready
    /// or when the host forces the start.
    /// </summary>
    internal sealed class LobbyScreen : GameScreen
    {
        /// <summary>
        /// Shared with the gameplay screen, which receives this session once the state becomes
        /// Playing.
        /// </summary>
        private NetworkSession networkSession;

        /// <summary>
        /// Gamertag of the non-host gamer the host has highlighted for removal; null means the
        /// host's own entry is selected, so Select and Cancel act on the host.
        /// </summary>
        private string selectedGamertag;

        public LobbyScreen(NetworkSession networkSession)
        {
            this.networkSession = networkSession;

            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        /// <summary>
        /// Updates the lobby, starting the game once the session is playing.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // If we are not exiting, process input etc
            if (!IsExiting)
            {
                // Every machine, not only the host, moves to gameplay when it sees the Playing
                // state, so clients follow the host's StartGame call.
                if (networkSession.SessionState == NetworkSessionState.Playing)
                {
                    LoadingScreen.Load(ScreenManager, true, ControllingPlayer,
                                   new GameplayScreen(networkSession));
                }
                else
                {
                    // If we are the host,look for Start input
                    if (networkSession.IsHost && networkSession.IsEveryoneReady &&
                        networkSession.AllGamers.Count >= 2)
                    {
                        // Automatic start needs at least two gamers; a host alone can start only
                        // by forcing it through the confirmation box.
                        networkSession.StartGame();
                    }
                }
            }
        }

        /// <summary>
        /// Responds to user input, changing the selected entry and accepting
        /// or cancelling the menu.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            // Only the first local gamer drives the lobby, so a second local player on this
            // machine gets no input here.
            LocalNetworkGamer localGamer = networkSession.LocalGamers[0];
            
            if (localGamer.IsHost)
            {
                // Change selection to a different gamer
                int hover = 0;
                if (input.IsMenuDown(ControllingPlayer))
                    hover = 1;
                else if (input.IsMenuUp(ControllingPlayer))
                    hover = -1;
                if (hover != 0)
                {
                    // The selection list leaves out the host, so it has iGamers - 1 slots; with
                    // the host alone there is nothing to move to and up or down is ignored.
                    int iGamers = networkSession.AllGamers.Count;

                    // If we have local gamers other than the host
                    if (iGamers > 1)
                    {
                        int i = 0;
                        int iSelected = -1;
                        // Selection is kept by gamertag, not index, so it stays on the same gamer
                        // when others join or leave and the list order changes.
                        string[] Gamers = new string[iGamers - 1];
                        // Create a list with all gamers but the host
                        foreach (NetworkGamer gamer in networkSession.AllGamers)
                        {
                            if (gamer.IsHost)
                                continue;

                            if (selectedGamertag == gamer.Gamertag)
                                iSelected = i;
                            Gamers[i++] = gamer.Gamertag;
                        }

                        // If host is selected
                        if (iSelected == -1)
                        {
                            // Moving from the host's entry wraps: down picks the first other
                            // gamer, up picks the last, e.g. with three others up selects
                            // Gamers[2].
                            if (hover == 1)  // ...and if down is pressed,
                                selectedGamertag = Gamers[0];   // First Gamer is selected
                            else            // ...but if up is pressed,
                                // Last Gamer is selected
                                selectedGamertag = Gamers[Gamers.Length - 1];
                        }
                        else
                        {
                            // Stepping past either end returns the selection to the host, e.g. up
                            // from index 0 gives -1 and down from the last index gives Length.
                            iSelected += hover;   // ...else down or up
                            // If the host us up,
                            if (iSelected == -1 || iSelected >= Gamers.Length) // ...or down,
                                selectedGamertag = null;   // No gamer is selected
                            else
                                selectedGamertag = Gamers[iSelected];  // A gamer is selected
                        }
                    }
                }
                else if (selectedGamertag == null)
                {
                    PlayerIndex playerIndex;

                    // When a key is pressed
                    if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                    {
                        HandleMenuSelect(localGamer);
                    }
                    else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
                    {
                        HandleMenuCancel(localGamer);
                    }
                }
                else
                {
                    PlayerIndex playerIndex;

                    // When a key is pressed
                    if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                    {
                        // Select with a gamer highlighted asks for confirmation and never touches
                        // the ready state; the removal only happens in Accepted.
                        MessageBoxScreen rGame = new MessageBoxScreen(Resources.ConfirmRemoveGamer);

                        rGame.Accepted += (object c, PlayerIndexEventArgs e) =>
                                            {
                                            // The gamer is looked up by tag again when the box is
                                            // accepted, because they may have left while it was
                                            // open; if they are gone nothing is removed. A gamer on
                                            // this machine is never removed, as the host's own
                                            // machine cannot leave by this call.
                                            foreach (NetworkGamer networkGamer in networkSession.AllGamers) 
                                                if (selectedGamertag == networkGamer.Gamertag && !networkGamer.IsLocal)
                                                {
                                                    // Removing the machine drops every gamer signed in
                                                    // on it, not only the highlighted one.
                                                    networkGamer.Machine.RemoveFromSession();
                                                    break;
                                                }
                                            // Cleared even when no gamer matched, so the highlight
                                            // never points at a gamer who is gone.
                                            selectedGamertag = null;
                                            };
                        ScreenManager.AddScreen(rGame, ControllingPlayer);
                    }
                }
            }
            else
            {
                PlayerIndex playerIndex;

                // When a key is pressed
                if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                {
                    HandleMenuSelect(localGamer);
                }
                else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
                {
                    HandleMenuCancel(localGamer);
                }
            }
        }

        /// <summary>
        /// When the user hits Select (by default, the A button), we either mark 
        /// ourselves as Ready, or (if we are host) start the game.
        /// </summary>
        void HandleMenuSelect(LocalNetworkGamer gamer)
        {
            // The first Select only marks the gamer ready; a later Select from a host who is
            // already ready offers a forced start, and for a ready client it does nothing.
            if (!gamer.IsReady)
            {
                gamer.IsReady = true;
            }
            else if (gamer.IsHost)
            {
                MessageBoxScreen messageBox =
                    new MessageBoxScreen(Resources.ConfirmForceStartGame);

                messageBox.Accepted += ConfirmStartGameMessageBoxAccepted;

                ScreenManager.AddScreen(messageBox, gamer.SignedInGamer.PlayerIndex);
            }
        }

        /// <summary>
        /// Handler for the host ForceStartGame confirmation MessageBoxScreen.
        /// </summary>
        void ConfirmStartGameMessageBoxAccepted(object sender, PlayerIndexEventArgs e)
        {
            // The state is checked again because the session may have started, or left the lobby,
            // while the confirmation box was open.
            if (networkSession.SessionState == NetworkSessionState.Lobby)
            {
                networkSession.StartGame();
            }
        }

        /// <summary>
        /// When the user cancels the lobby, a ready gamer becomes not ready;
        /// otherwise we leave the session.
        /// </summary>
        void HandleMenuCancel(LocalNetworkGamer gamer)
        {
            // Cancel steps back one level: a ready gamer becomes not ready first, and only a gamer
            // who is not ready leaves the session.
            if (gamer.IsReady)
                gamer.IsReady = false;
            else
            {
                PlayerIndex playerIndex = gamer.SignedInGamer.PlayerIndex;

                // Tell the session to quit
                NetworkSessionComponent.LeaveSession(ScreenManager, null, playerIndex, true);
            }
        }

        /// <summary>
        /// Draws the lobby screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            IGraphicsAccess gAccess = ScreenManager;
            SpriteFont Menu = gAccess.MenuFont;
            const int kRatio = 2;
            // Half the virtual width is the width allowed for each entry; the host's column is
            // centred on a quarter of the screen.
            int orig = Resolution.VirtWidth / kRatio;   // We divide by kRatio to show players on both sides
            int entryHeight = gAccess.MenuFont.LineSpacing;
            Vector2 position = new Vector2(0f, 150f + entryHeight / 4);

            // Slide the entries in and out during transitions.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2);
            // The square of TransitionPosition eases the slide: entries come in from the left and
            // go out to the right, twice as far, e.g. at 0.5 they shift 64 px in or 128 px out.
            if (ScreenState == ScreenState.TransitionOn) position.X -= transitionOffset * 256;
            else position.X += transitionOffset * 512;
            Vector2 posHost = new Vector2(position.X + orig / 2, 150f);

            // Draw each gamer in the network session.
            Useful.BeginSpriteDraw(gAccess);
            position.X = posHost.X;
            // Other gamers start one line below the host's row and move down one line each,
            // whatever their place in AllGamers.
            position.Y = posHost.Y + entryHeight;
            // Notice that DrawGamer uses position.X as origin, thus the unusual draw positions...
            foreach (NetworkGamer gamer in networkSession.AllGamers)
            {
                if (gamer.IsHost) DrawGamer(gamer, posHost, orig);
                else
                {
                    DrawGamer(gamer, position, orig);
                    position.Y += entryHeight;
                }
            }

            string message = Resources.Lobby;
            Useful.DrawStringCentered(gAccess, message, Menu, Resolution.VirtWidthOver2, titleLocationY - transitionOffset * 100,
                                        TitleScale, TitleColor);

            Useful.EndSpriteDraw(gAccess);
        }

        void DrawGamer(NetworkGamer gamer, Vector2 position, float maxWidth)
        {
            // Draw the control signifying a player, and whether
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            SpriteFont menuFont = ScreenManager.MenuFont;
            const float iconWidth = 28f;
            GamerInfo gamerInfo = GamersDatabase.GetGamerInfo(gamer);
            // Two button-widths (the ready and voice icons) are taken from the width before the
            // info is fitted, so text and icons share the entry width.
            string text = gamerInfo.GetBriefInfo(maxWidth - 2 * iconWidth, menuFont, gamer.IsHost);
            Color gamerColor;

            // While the host has someone highlighted, only that entry shows red with the remove
            // hint; otherwise local gamers are drawn in the selected colour.
            if (selectedGamertag != null)
            {
                if (gamer.Gamertag == selectedGamertag)
                {
                    gamerColor = Color.Red;
                    text += Resources.RemoveGamer;
                }
                else gamerColor = EntryColor;
            }
            else gamerColor = gamer.IsLocal ? SelectedEntryColor : EntryColor;
            gamerColor *= TransitionAlpha;

            Texture2D myTexture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons);
            // Draw the background rectangle.
            spriteBatch.Draw(myTexture, position, GamerEntryRct, gamerColor, 0,
                            new Vector2(0, 15), new Vector2(1, 1.4f), SpriteEffects.None, 0);
            Vector2 origin = new Vector2(0, iconWidth / 2);

            //  Move time to 'Ready' text
            position.X += 8;

            // Draw the Ready button
            Texture2D texture;
            if (gamer.IsReady)
            {
                texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Ready);
                spriteBatch.Draw(texture, position, null, Color.Lime * TransitionAlpha, 0,
                                       origin, 1, SpriteEffects.None, 0);
            }

            // Draw the speaks next to the player's name. This is empty, red or yellow
            position.X += iconWidth;
            if (gamer.IsMutedByLocalUser)
            {
                texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Mute);
                spriteBatch.Draw(texture, position, null, Color.Red * TransitionAlpha, 0,
                    origin, 1f, SpriteEffects.None, 0);
            }
            else if (gamer.IsTalking)
            {
                texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Talking);
                spriteBatch.Draw(texture, position, null, Color.Yellow * TransitionAlpha, 0,
                    origin, 1f, SpriteEffects.None, 0);
            }
            else if (gamer.HasVoice)
            {
                texture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.Chat_Able);
                spriteBatch.Draw(texture, position, null, Color.White * TransitionAlpha, 0,
                    origin, 1f, SpriteEffects.None, 0);
            }

            // Draw the gamer's brief info, in particular the gamertag
            position.X += iconWidth;
            // Half the text height is the origin so the text is vertically centred on the same
            // line as the icons.
            float ySpriteOrigin = menuFont.MeasureString(text).Y * .5f;
            spriteBatch.DrawString(menuFont, text, position, gamerColor, 0,
                                   new Vector2(0, ySpriteOrigin), 1f, SpriteEffects.None, 0);
        }
    }

    /// <summary>
    /// Helper class represents a single entry in a MenuScreen. By default this
    /// just draws the entry text string, but it can be customized to display
    /// descriptions, slider values, etc.
    /// </summary>
    class AvailableSessionMenuEntry : MenuEntry
    {
        AvailableNetworkSession availableSession;
        string qualityOfServiceText;

        /// <summary>
        /// Gets the AvailableNetworkSession that this menu entry represents.
        /// Used by SessionBrowserScreen when joining a session.
        /// </summary>
        public AvailableNetworkSession AvailableSession
        {
            get { return availableSession; }
        }

        /// <summary>
        /// Vital statistics to display for a network session.
        /// </summary>
        static string GetMenuItemText(AvailableNetworkSession session)
        {
            // Total is current gamers plus open public slots, e.g. 2 in the session with 2 open
            // shows "(2/4)".
            int totalGamers = session.CurrentGamerCount +
                              session.OpenPublicGamerSlots;

            return string.Format("{0} ({1}/{2})", session.HostGamertag,
                                 session.CurrentGamerCount, totalGamers);
        }

        /// <summary>
        /// Constructs a new menu entry representing a network session.
        /// </summary>
        public AvailableSessionMenuEntry(AvailableNetworkSession availableSession)
            : base(GetMenuItemText(availableSession))
        {
            this.availableSession = availableSession;
        }

        /// <summary>
        /// Updates the menu entry (overridden to look up the QOS property once
        /// the remote session has transitioned into the screen).
        /// </summary>
        public override void Update(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            base.Update(screen, isSelected, gameTime);

            // Once we are active, we can retrieve the QOS property.
            // Retrieving it while the screen is still transitioning can
            // cause some of the gameplay to run in slow motion on the PC.
            if (screen.IsActive && (qualityOfServiceText == null))
            {
                QualityOfService qos = availableSession.QualityOfService;

                // Only show latency if we have a valid QOS reading.
                if (qos.IsAvailable)
                {
                    TimeSpan latency = qos.AverageRoundtripTime;

                    // Average round trip rounded to whole milliseconds, e.g. 47.6 ms shows as "48
                    // ms".
                    qualityOfServiceText = string.Format("  {0:0} ms", latency.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// Draws the menu entry.
        /// </summary>
        public override void Draw(MenuScreen screen, bool isSelected, GameTime gameTime)
        {
            Color myColor = isSelected ? GameScreen.SelectedEntryColor : GameScreen.EntryColor;
            myColor *= screen.TransitionAlpha;

            ScreenManager screenManager = screen.ScreenManager;
            SpriteBatch spriteBatch = screenManager.SpriteBatch;
            SpriteFont Menu = screenManager.MenuFont;

            // Draw the background rectangle.
            Texture2D myTexture = AssetsLibrary.GetTexture(AssetsLibrary.Textures.MenuButtons);
            spriteBatch.Draw(myTexture, position, GameScreen.GamerEntryRct, myColor, 0,
                            GameScreen.GamerEntryOrigin, new Vector2(1, 1.4f), SpriteEffects.None, 0);

            Vector2 p = new Vector2(position.X, position.Y);
            // The entry is centred on position and 500 px wide, so the left edge is at -250 and
            // the right edge at +250.
            p.X -= 250;     // Move to position to the left of the menu entry, in other words, where the network icon should be drawn
            p.X += 8;
            Vector2 origin = Menu.MeasureString(text) * .5f;
            origin.X = 0;
            spriteBatch.DrawString(Menu, text, p, myColor, 0, origin, 1, SpriteEffects.None, 0);
            
            // Optionally draw the QOS indicator too.
            if (qualityOfServiceText != null)
            {
                origin = Menu.MeasureString(qualityOfServiceText);
                // Right-aligned: the ping's right end sits 8 px inside the right edge, mirroring
                // the 8 px inset of the name.
                p.X = position.X + 250 - 8 - origin.X;
                origin.X = 0;
                origin.Y *= .5f;
                spriteBatch.DrawString(Menu, qualityOfServiceText, p, myColor, 0,
                                       origin, 1, SpriteEffects.None, 0);
            }
        }
    }

    /// <summary>
    /// A dynamic array with an increasing and a decreasing step.
    /// </summary>
    public sealed class ArrayR<T> : IEnumerable<T>
    {
        /// <summary>
        /// Unlike List&lt;T&gt;, capacity grows and shrinks by a fixed step rather than doubling.
        /// </summary>
        private const int DefaultIncrement = 2;
        private T[] data;
        private int count;
        private int increment;  // increment between alloc (how many elements to add)
        private int decrement;  // increment between free (how many elements to remove)

        public int Count {get {return count;}}

        public int Increment
        {   get {return increment;}
            set {increment = value;
                // Shrinking waits until there are 1.5 steps of spare room, so adding and removing
                // one element at the border does not resize each time; e.g. increment 2 gives
                // decrement 3.
                decrement = increment * 3 / 2;
            }
        }

        public int Capacity {get {return data.Length;}}

        public T LastElement
        {
            get
            {
                if (count > 0) return data[count - 1];
                return default(T);
            }
        }

        public ArrayR(int initialCount) : this(initialCount,DefaultIncrement) {}

        public ArrayR(int initialCount, int increment)
        {   count = initialCount;
            Increment = increment;
            data = new T[count];
        }

        public ArrayR(ArrayR<T> src)
        {
            int datalen = src.data.Length;
            data = new T[datalen];
            Array.Copy(src.data,data,datalen);
            count = src.Count;
            increment = src.increment;
            decrement= src.decrement;
        }

        public T this[int i]
        {
            get {return data[i];}
            set {data[i]=value;}
        }

        public void Add(T newElement)
        {
            IncreaseCapacity();
            data[count++] = newElement;
        }

        public void Insert(T newElement, int index)
        {
            if(index < count)
            {
                IncreaseCapacity();
                // Room is made before shifting, so the copy of count - index elements to index + 1
                // always fits.
                Array.Copy(data,index,data,index+1,count-index);
                data[index] = newElement;
                count++;
            }
            else
            {
                Add(newElement);
            }
        }

        public void RemAt(int index)
        {
            // Elements after index move down one place; nothing moves when the last element is
            // removed.
            int stop = count - (index + 1);
            if (stop > 0)
                Array.Copy(data, index + 1, data, index, stop);
            count--;
            Array.Clear(data, count, 1); // Because we no longer need to reference it
            DecreaseCapacity();
        }

        public void RemUntil(int index)
        {
            int stop = count - (index + 1);
            // Drops elements 0 to index and moves the rest to the front, e.g. count 5 with index 1
            // keeps the last 3.
            Array.Copy(data, index + 1, data, 0, stop);
            Array.Clear(data, stop, index + 1); // Because we no longer need to reference it
            count = stop;
            DecreaseCapacity();
        }

        public void RemLast(int numElements)
        {
            if (numElements > count)
                numElements = count;
            count -= numElements;
            Array.Clear(data, count, numElements); // Because we no longer need to reference them
            DecreaseCapacity();
        }

        public void ReplaceWithLast(int index)
        {
            // Fills the hole with the last element, so removal is constant time but the order
            // changes.
            data[index] = data[count - 1];
            count--;
            Array.Clear(data, count, 1); // Because we no longer need to reference it
            DecreaseCapacity();
        }

        public enum Occurence { All, FirstOnly, LastOnly}

        public int RemByValue(T element, Occurence occ)
        {
            int iRem = 0;
            int i;
            if (occ == Occurence.FirstOnly)
            {
                // Searches from the front; the other modes go backwards so RemAt does not shift
                // elements still to be checked.
                for (i = 0; i < count; i++)
                    if (data[i] != null && data[i].Equals(element))
                    {
                        RemAt(i);
                        iRem++;
                        break;
                    }
            }
            else
            {
                for (i = count - 1; i >= 0; i--)
                {
                    if (data[i] != null && data[i].Equals(element))
                    {
                        RemAt(i);
                        iRem++;
                        if (occ == Occurence.LastOnly)
                            break;
                    }
                }
            }
            return iRem;    // Returns the amount of instances removed
        }

        public int FindByValue(T element)
        {
            for (int i = 0; i < count; i++)
                if (data[i] != null && data[i].Equals(element))
                    return i;
            return (-1);
        }

        public int GetPrevIndex(int index)
        { return (index == 0) ? count - 1 : index - 1; }

        public int GetNextIndex(int index)
        { return (index == count - 1) ? 0 : index + 1; }

        public void Clear()
        {
            // After Clear the capacity equals one increment and count is zero.
            Array.Resize(ref data, increment);
            // count is set to the full length for a moment so ZeroAll clears every slot, not just
            // the used ones.
            count = data.Length;
            ZeroAll();
            count = 0;
        }

        public void ZeroAll()
        {
            Array.Clear(data, 0, count);
        }

        public void TrimCapacity()
        {
            Array.Resize(ref data, count);
        }

        public void Resize(int newCount)
        {
            if (newCount < count) Array.Clear(data, newCount, count - newCount);
            count = newCount;
            // The capacity is set to exactly newCount, and growing fills the new slots with
            // defaults.
            Array.Resize(ref data, count);
        }
            
        public T[] GetData(bool trim)
        {
            if(trim) TrimCapacity();
            // Without trim the array may be longer than Count; only the first Count elements are
            // valid.
            return data;
        }

        public T[] GetDataCopy()
        {
            T[] copy = new T[count];
            Array.Copy(data,copy,count);
            return copy;
        }

        public void MoveChunkToBegining(int size)
        {
            // The array is first grown by size so the chunk can be moved without a second buffer.
            int newcount = count + size;
            Array.Resize(ref data, newcount);
            // Shifts everything up by size, leaving a copy of the last size elements past count,
            // which is then copied to the front.
            Array.Copy(data, 0, data, size, count);
            for (int i = 0; i < size; i++) data[i] = data[count + i];
            Array.Clear(data, count, size); // Because we no longer need to reference them
            DecreaseCapacity();
        }

        public void MoveChunkToEnd(int size)
        {
            int newcount = count + size;
            Array.Resize(ref data, newcount);
            for (int i = 0; i < size; i++)
                data[count + i] = data[i];
            Array.Copy(data, size, data, 0, count);
            Array.Clear(data, count, size); // Because we no longer need to reference them
            DecreaseCapacity();
        }

        private void IncreaseCapacity()
        {
            // Grows only when full, and only by one increment.
            if(count == data.Length) Array.Resize(ref data, count + increment);
        }

        private void DecreaseCapacity()
        {
            if (data.Length - count > decrement)
                Array.Resize(ref data, (data.Length - increment));
        }

        public IEnumerator<T> GetEnumerator()
        {
            for(int i=0; i < count; i++)
                yield return data[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
