/*
 * Carries the PlayerIndex of the controller that raised an event; the value is read-only once
 * constructed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;

namespace BidWhist
{
    #region PlayerIndexEventArgs
    class PlayerIndexEventArgs : EventArgs
    {
        PlayerIndex playerIndex;
        public PlayerIndexEventArgs(PlayerIndex playerIndex)
        { this.playerIndex = playerIndex; }
        public PlayerIndex PlayerIndex { get { return playerIndex; } }
    }
    #endregion
}
