using System;

namespace BidWhist
{
    /// <summary>
    /// The popup screen that appears over the main UI when
    /// the user has decided to pause the game.
    /// </summary>
    class PauseMenuScreen : MenuScreen
    {


        public PauseMenuScreen(bool isMultiplayer, params EventHandler<PlayerIndexEventArgs>[] eventHandlers) : 
               base(Resources.Paused)
        {
            // Resume Game
            MenuEntry resumeEntry = new MenuEntry(Resources.ResumeGame);
            // Resume just closes this screen, the same as pressing cancel.
            resumeEntry.Selected += OnCancel;
            MenuEntries.Add(resumeEntry);

            // Solo: eventHandlers[0] restarts and [1] quits. Networked: [0] returns to the lobby
            // and may be null, [1] leaves, and an optional [2] opens voice settings. At least two
            // handlers are always expected.
            if(!isMultiplayer)
            {
                //Restart Game
                MenuEntry restartEntry = new MenuEntry(Resources.RestartGame);
                restartEntry.Selected += eventHandlers[0];
                MenuEntries.Add(restartEntry);

                //QUIT Game
                MenuEntry quitEntry = new MenuEntry(Resources.QuitGame);
                quitEntry.Selected += eventHandlers[1];
                MenuEntries.Add(quitEntry);
            }
            else
            {
                //VoiceSettings
                if(eventHandlers.Length > 2)
                {
                    MenuEntry voiceSettingsEntry = new MenuEntry(Resources.VoiceSettings);
                    voiceSettingsEntry.Selected += eventHandlers[2];
                    MenuEntries.Add(voiceSettingsEntry);
                }
                
                //Return to Lobby Unless you're already in the lobby screen
                if(eventHandlers[0] != null)
                {
                    MenuEntry returnLobbyEntry = new MenuEntry(Resources.ReturnToLobby);
                    returnLobbyEntry.Selected += eventHandlers[0];
                    MenuEntries.Add(returnLobbyEntry);
                }

                //LEAVE Session
                MenuEntry leaveSessionEntry = new MenuEntry(Resources.LeaveSession);
                leaveSessionEntry.Selected += eventHandlers[1];
                MenuEntries.Add(leaveSessionEntry);
            }
        }

    }
}
