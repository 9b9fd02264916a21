/*
 * A popup screen that waits until the controlling player has a profile fit for the session type,
 * then raises ProfileSignedIn and exits. On each Update where no fit profile exists and the guide
 * is closed, it follows flags: show the sign-in guide or marketplace if requested, or, for online
 * sessions in trial mode, ask through a message box whether to purchase or sign in. Failing those,
 * it requests the sign-in guide once and afterwards returns to the main menu. Message box
 * callbacks run asynchronously and only set flags, which the next Update acts on.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace BidWhist
{
    /// <summary>
    /// This screen handles the user requesting a new profile sign in, using the guide UI.
    /// </summary>
    class ProfileSignInScreen : GameScreen
    {
        #region Fields


        /// <summary>
        /// Decides both whether Live sign-in is required and whether the trial prompts apply.
        /// </summary>
        bool isOnlineSession;
        /// <summary>
        /// The haveShown flags record that a guide was opened, so a later pass with still no valid
        /// profile goes back to the main menu instead of prompting again.
        /// </summary>
        bool haveShownSignIn = false;
        bool haveShownMarketplace = false;
        /// <summary>
        /// The toShow flags are requests set by the callbacks or by Update and carried out on a
        /// later Update pass.
        /// </summary>
        bool toShowSignIn = false;
        bool toShowMarketplace = false;
        /// <summary>
        /// Set when the player declines a message box, so the trial prompt is not raised again.
        /// </summary>
        bool skipTrialStuff = false;

        #endregion

        #region Events


        /// <summary>
        /// Event raised when a profile has been signed in, or when this screen
        /// is cancelled without a profile being signed in.
        /// </summary>
        public event EventHandler<EventArgs> ProfileSignedIn;


        #endregion

        #region Initialization


        /// <summary>
        /// Constructs a new profile sign in screen.
        /// </summary>
        public ProfileSignInScreen(NetworkSessionType sessionType)
        {
            isOnlineSession = NetworkSessionComponent.IsOnlineSessionType(sessionType);

            IsPopup = true;
        }


        #endregion

        #region Update and Draw

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Requires ControllingPlayer to be set; gamer is null when no one is signed in on that
            // controller.
            SignedInGamer gamer = Gamer.SignedInGamers[ControllingPlayer.Value];

            if (ValidProfileSignedIn(gamer))
            {
                // This screen is no longer needed.
                if (ProfileSignedIn != null)
                    ProfileSignedIn(this, EventArgs.Empty);

                ExitScreen();
            }
            else if (IsActive && !Guide.IsVisible)
            {
                // User wasn't signed in, so meanwhile show the guide UI so
                // they can switch to a valid profile.
                if (toShowSignIn)
                {
                    // One sign-in pane, limited to online profiles when the session is online.
                    Guide.ShowSignIn(1, isOnlineSession);

                    toShowSignIn = false;
                    haveShownSignIn = true;
                }
                else if (toShowMarketplace)
                {
                    Guide.ShowMarketplace(ControllingPlayer.Value);

                    toShowMarketplace = false;
                    haveShownMarketplace = true;
                }
                else if (Guide.IsTrialMode && isOnlineSession && gamer != null && !skipTrialStuff)
                {
                    // Players allowed to buy content are offered the marketplace; the others are
                    // asked to sign in with a profile that can purchase.
                    if (gamer.Privileges.AllowPurchaseContent)
                    {
                        Guide.BeginShowMessageBox(ControllingPlayer.Value,
                                                  "Purchase?",
                                                  Resources.ConfirmMarketplace,
                                                  new string[] { "Yes", "No" },
                                                  0,
                                                  MessageBoxIcon.Warning,
                                                  new AsyncCallback(OnCloseMarketplaceMsgBox), null);
                    }
                    else
                    {
                        Guide.BeginShowMessageBox(ControllingPlayer.Value,
                                                  "Online not allowed with trial",
                                                  Resources.ConfirmSignInToPurchase,
                                                  new string[] { "Sign In", "Cancel" },
                                                  0,
                                                  MessageBoxIcon.Warning,
                                                  new AsyncCallback(OnCloseSignInMsgBox), null);
                    }
                }
                else if(!haveShownSignIn && !haveShownMarketplace)
                {
                    // The first failure only schedules the sign-in guide, which opens on the next
                    // pass.
                    toShowSignIn = true;
                }
                else
                {
                    // A guide has already been shown without producing a valid profile, so the
                    // screen gives up.
                    ScreenManager.ReturnToMainMenu(null);
                }
            }
        }


        #endregion

        #region Utility functions
        /// <summary>
        /// Local sessions accept any signed-in gamer; online sessions also require a Live sign-in
        /// and the online sessions privilege.
        /// </summary>
        bool ValidProfileSignedIn(SignedInGamer gamer)
        {
            if (gamer == null)
                return false;

            if (isOnlineSession)
            {
                if (!gamer.IsSignedInToLive)
                    return false;

                if (!gamer.Privileges.AllowOnlineSessions)
                    return false;
            }

            return true;
        }
        void OnCloseMarketplaceMsgBox(IAsyncResult ar)
        {
            // Button 0 is the first option; a null result from a dismissed box counts as
            // declining, the same as the second button.
            int? result = Guide.EndShowMessageBox(ar);

            if (result == 0)
                toShowMarketplace = true;
            else
            {
                skipTrialStuff = true;
                haveShownMarketplace = true;
            }
        }

        void OnCloseSignInMsgBox(IAsyncResult ar)
        {
            int? result = Guide.EndShowMessageBox(ar);

            if (result == 0)
                toShowSignIn = true;
            else
            {
                skipTrialStuff = true;
                haveShownSignIn = true;
            }
        }
        #endregion

    }
}
