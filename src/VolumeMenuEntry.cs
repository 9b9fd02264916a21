namespace BidWhist
{
	/// <summary>
	/// Helper class represents a volume menu entry.
	/// </summary>
	internal sealed class VolumeMenuEntry : SliderMenuEntry
	{
		/// <summary>
		/// True for the sound effect volume, false for the music volume.
		/// </summary>
		bool soundVolume;

		public VolumeMenuEntry(string baseName, bool soundVolume) 
			: base(baseName)
		{
			this.soundVolume = soundVolume;
		}

		/// <summary>
		/// Updates the volume entry.
		/// </summary>
		public override void Update(MenuScreen screen, bool isSelected, Microsoft.Xna.Framework.GameTime gameTime)
		{
			base.Update(screen, isSelected, gameTime);

			float volume = soundVolume ? SoundEngine.SoundVolume : SoundEngine.MusicVolume;

			// Modify the menu entry text.
			Text = string.Format("< {0:F0}% >", volume * 100);
		}

		/// <summary>
		/// Handles user input.
		/// </summary>
		public override void ReceiveInput(InputState input, Microsoft.Xna.Framework.PlayerIndex? controllingPlayer)
		{
			// Left and right arrows decrease and increase the volume.
			float volume = soundVolume ? SoundEngine.SoundVolume : SoundEngine.MusicVolume;
			bool volumeChanged = false;

			if (input.IsMenuLeft(controllingPlayer))
			{
				// Steps by a tenth and clamps to 0 to 1; float steps may not land exactly on whole
				// tenths, and the text rounds to whole percents.
				volume -= 0.1f;
				if (volume < 0)
					volume = 0;
				volumeChanged = true;
			}
			else if (input.IsMenuRight(controllingPlayer))
			{
				volume += 0.1f;
				if (volume > 1)
					volume = 1;
				volumeChanged = true;
			}
			if (volumeChanged)
			{
				if (soundVolume)
				{
					SoundEngine.SoundVolume = volume;
					// Plays a sound effect so the new sound volume can be heard at once.
					SoundEngine.PlaySFX(AssetsLibrary.SFX.Placeholder);
				}
				else
					SoundEngine.MusicVolume = volume;
			}
		}
	}
}
