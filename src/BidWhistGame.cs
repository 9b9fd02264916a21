using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Net;
using System.IO;
using System.IO.IsolatedStorage;

namespace BidWhist
{
	public sealed class BidWhistGame : Microsoft.Xna.Framework.Game
	{
		public const float VersionNumber = 15;
		/// <summary>
		/// This name is the isolated storage file shared by LoadSettings and SaveSettings; renaming
		/// it loses saved settings.
		/// </summary>
		public static readonly string BidWhistSettingsFileName = "TonkSettings.stg";

		GraphicsDeviceManager graphics;
		ScreenManager screenManager;

		PacketWriter packetWriter;
		PacketReader packetReader;

		public PacketWriter PacketWriter { get { return packetWriter; } }
		public PacketReader PacketReader { get { return packetReader; } }

		public BidWhistGame()
		{
			graphics = new GraphicsDeviceManager(this);
			Content.RootDirectory = "Content";
		}

		/// <summary>
		/// Allows the game to perform any initialization it needs to before starting to run.
		/// This is where it can query for any required services and load any non-graphic
		/// related content.  Calling base.Initialize will enumerate through any components
		/// and initialize them as well.
		/// </summary>
		protected override void Initialize()
		{
			// The first two numbers are the virtual resolution and the next two the window size.
			Resolution.Initialize(graphics, 1024, 576, 1280, 720, false);

			IsMouseVisible = true;

			screenManager = new ScreenManager(this);
			Components.Add(screenManager);
			Components.Add(new MessageDisplayComponent(this));
			Components.Add(new GamerServicesComponent(this));

			screenManager.AddScreen(new IntroScreen(), null);

			NetworkSession.InviteAccepted += (sender, e) =>
				NetworkSessionComponent.InviteAccepted(screenManager, e);

			packetWriter = new PacketWriter();
			packetReader = new PacketReader();

			SoundEngine.Initialize();
			// The adjust-viewport screen is shown the first time, when no settings file exists
			// yet.
			AdjustViewportScreen.SetShowFirstTime(LoadSettings(BidWhistSettingsFileName));

			base.Initialize();
		}

		/// <summary>
		/// LoadContent will be called once per game and is the place to load
		/// all of your content.
		/// </summary>
		protected override void LoadContent()
		{
			AssetsLibrary.LoadContent(screenManager);
		}

		/// <summary>
		/// UnloadContent will be called once per game and is the place to unload
		/// all content.
		/// </summary>
		protected override void UnloadContent()
		{
			AssetsLibrary.UnloadContent();
		}

		/// <summary>
		/// Allows the game to run logic such as updating the world,
		/// checking for collisions, gathering input, and playing audio.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Update(GameTime gameTime)
		{
			float elapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
			SoundEngine.Update(elapsedTime);

			base.Update(gameTime);
		}

		/// <summary>
		/// This is called when the game should draw itself.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Draw(GameTime gameTime)
		{
			Resolution.PrepareDraw();

			base.Draw(gameTime);
		}

		/// <summary>
		/// Returns true when no file is found, leaving the defaults in place. The order of reads
		/// must match SaveSettings: sound volume, music volume, then interpolation factor.
		/// </summary>
		public bool LoadSettings(string fileName)
		{
			bool firstTime = false;
			using (IsolatedStorageFile store = GetStore())
			{
				if (store.FileExists(fileName))
				{
					using (IsolatedStorageFileStream readStream =
						new IsolatedStorageFileStream(fileName, FileMode.Open, FileAccess.Read, store))
					{
						using (BinaryReader reader = new BinaryReader(readStream))
						{
							SoundEngine.SoundVolume = reader.ReadSingle();
							SoundEngine.MusicVolume = reader.ReadSingle();
							Resolution.InterpolationFactor = reader.ReadSingle();
						}
					}
				}
				else firstTime = true;
			}

			return (firstTime);
		}

		public void SaveSettings(string fileName)
		{
			// FileMode.Create overwrites the previous file in full.
			using (IsolatedStorageFile store = GetStore())
			{
				using (IsolatedStorageFileStream writeStream =
					new IsolatedStorageFileStream(fileName, FileMode.Create, FileAccess.Write, store))
				{
					using (BinaryWriter writer = new BinaryWriter(writeStream))
					{
						writer.Write(SoundEngine.SoundVolume);
						writer.Write(SoundEngine.MusicVolume);
						writer.Write(Resolution.InterpolationFactor);
					}
				}
			}
		}

		private IsolatedStorageFile GetStore()
		{
			return (IsolatedStorageFile.GetUserStoreForApplication());
		}
	}
}
