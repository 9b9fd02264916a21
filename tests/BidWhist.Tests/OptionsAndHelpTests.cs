/*
 * Checks the options screen, the first-run viewport screen, the settings file and the help
 * slideshows by running the real game one frame at a time through GameHost and feeding it
 * synthetic key presses. The four settings tests run inside KeepingSettings, so each may write
 * over or delete the player's settings file in isolated storage and still leave it as it was.
 * SoundEngine volumes and Resolution.InterpolationFactor are static and shared by every test in
 * the process, so tests that change the factor set it back to 0 before leaving.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace BidWhist.Tests
{
    public class OptionsAndHelpTests
    {
        /// <summary>Runs the test with the player's own settings file put back afterwards.</summary>
        static void KeepingSettings(Action test)
        {
            string name = BidWhistGame.BidWhistSettingsFileName;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Staying null records that no file existed, so the finally step removes whatever
                // file the test wrote instead of restoring bytes.
                byte[] saved = null;
                if (store.FileExists(name))
                    using (Stream s = store.OpenFile(name, FileMode.Open)) { saved = new byte[s.Length]; s.ReadExactly(saved); }
                // The finally block runs even when an assertion throws, so a failed test still
                // puts the player's file back.
                try { test(); }
                finally
                {
                    if (saved == null) store.DeleteFile(name);
                    else using (Stream s = store.OpenFile(name, FileMode.Create)) s.Write(saved);
                }
            }
        }

        [Fact]
        public void AVolumeSetInOptionsComesBackOnTheNextLoad()
        {
            KeepingSettings(() =>
            {
                using (GameHost host = new GameHost())
                {
                    host.Open<OptionsScreen>(new OptionsBackgroundScreen(), new OptionsScreen());

                    float before = SoundEngine.SoundVolume;
                    // Left lowers the sound volume by 0.1, e.g. 0.8 becomes 0.7; the comparison is
                    // to 3 decimal places because of float rounding.
                    host.Top<OptionsScreen>().HandleInput(GameHost.Press(Keys.Left));
                    Assert.Equal(before - 0.1f, SoundEngine.SoundVolume, 3);
                    host.Top<OptionsScreen>().HandleInput(GameHost.Press(Keys.Escape));   // Back saves

                    // Setting the volume to 1 first means only reading the file can bring back the
                    // lowered value.
                    SoundEngine.SoundVolume = 1;
                    // LoadSettings returns false when a settings file was found, as the first-run
                    // test below shows with its true result on a missing file.
                    Assert.False(host.Game.LoadSettings(BidWhistGame.BidWhistSettingsFileName));
                    Assert.Equal(before - 0.1f, SoundEngine.SoundVolume, 3);
                    // Escape also leaves the options, and the menus go back to the main menu.
                    Assert.True(host.RunUntil(() => host.Top<MainMenuScreen>() != null, 10));
                }
            });
        }

        [Fact]
        public void TheSettingsFileHoldsSoundMusicThenViewport()
        {
            KeepingSettings(() =>
            {
                using (GameHost host = new GameHost())
                {
                    SoundEngine.SoundVolume = 0.3f;
                    SoundEngine.MusicVolume = 0.6f;
                    Resolution.InterpolationFactor = 0.9f;
                    host.Game.SaveSettings(BidWhistGame.BidWhistSettingsFileName);

                    // The file holds three floats and nothing in front of them: ReadSingle takes 4
                    // bytes each, so sound, music and viewport sit at offsets 0, 4 and 8. Exact
                    // equality holds because a float is written and read back bit for bit.
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (BinaryReader reader = new BinaryReader(store.OpenFile(BidWhistGame.BidWhistSettingsFileName, FileMode.Open)))
                    {
                        Assert.Equal(0.3f, reader.ReadSingle());
                        Assert.Equal(0.6f, reader.ReadSingle());
                        Assert.Equal(0.9f, reader.ReadSingle());
                    }
                    Resolution.InterpolationFactor = 0;
                }
            });
        }

        [Fact]
        public void TheFirstRunScreenIsOfferedOnlyWithoutASettingsFile()
        {
            KeepingSettings(() =>
            {
                using (GameHost host = new GameHost())
                {
                    // The file is deleted first so LoadSettings sees none and reports a first run.
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                        if (store.FileExists(BidWhistGame.BidWhistSettingsFileName))
                            store.DeleteFile(BidWhistGame.BidWhistSettingsFileName);
                    Assert.True(host.Game.LoadSettings(BidWhistGame.BidWhistSettingsFileName));

                    // Once a file has been saved, the load returns false, and passing that on
                    // turns the first-run screen off.
                    host.Game.SaveSettings(BidWhistGame.BidWhistSettingsFileName);
                    AdjustViewportScreen.SetShowFirstTime(host.Game.LoadSettings(BidWhistGame.BidWhistSettingsFileName));
                    Assert.False(AdjustViewportScreen.GetShowFirstTime());
                }
            });
        }

        [Fact]
        public void TheViewportScreenSetsTheInterpolationFactorThenGoesToTheMainMenu()
        {
            KeepingSettings(() =>
            {
                using (GameHost host = new GameHost())
                {
                    host.Open<AdjustViewportScreen>(new OptionsBackgroundScreen(), new AdjustViewportScreen());

                    // Starting from 0 makes the expected 0.1 after one Left press unambiguous.
                    Resolution.InterpolationFactor = 0;
                    host.Top<AdjustViewportScreen>().HandleInput(GameHost.Press(Keys.Left));
                    Assert.Equal(0.1f, Resolution.InterpolationFactor, 3);
                    // Down moves the selection onto the entry that Enter then activates, which
                    // saves the settings and leaves the screen.
                    host.Top<AdjustViewportScreen>().HandleInput(GameHost.Press(Keys.Down));
                    host.Top<AdjustViewportScreen>().HandleInput(GameHost.Press(Keys.Enter));   // Done

                    Assert.True(host.RunUntil(() => host.Top<MainMenuScreen>() != null, 10));
                    // Zeroing the factor before reloading proves that the 0.1 comes from the saved
                    // file.
                    Resolution.InterpolationFactor = 0;
                    host.Game.LoadSettings(BidWhistGame.BidWhistSettingsFileName);
                    Assert.Equal(0.1f, Resolution.InterpolationFactor, 3);
                    Resolution.InterpolationFactor = 0;
                }
            });
        }

        /// <summary>
        /// Reads by reflection a topic's public Slideshow field, that slideshow's private slides
        /// list, the item at index 0 through the list's indexer, and that slide's TexLabel.
        /// </summary>
        static object FirstSlide(object topic)
        {
            object slides = GameHost.Field(topic.GetType().GetField("Slideshow").GetValue(topic), "slides");
            object slide = slides.GetType().GetProperty("Item").GetValue(slides, new object[] { 0 });
            return slide.GetType().GetField("TexLabel").GetValue(slide);
        }

        [Fact]
        public void AHelpTopicsSlideshowMovesOn()
        {
            using (GameHost host = new GameHost())
            {
                host.Open<HelpScreen>(new BackgroundScreen(), new HelpScreen());

                // topics is an array of topic objects; index 0 holds the topic whose slideshow is
                // timed here.
                object topics = GameHost.Field(host.Top<HelpScreen>(), "topics");
                object controls = ((Array)topics).GetValue(0);
                Slideshow slideshow = (Slideshow)controls.GetType().GetField("Slideshow").GetValue(controls);

                // The first slide stays 2 seconds, then the next comes by itself.
                Assert.True(host.RunUntil(() => (int)GameHost.Field(slideshow, "crtSlideIdx") == 1, 6));
                // Y stops it there; D (next) goes on from the last slide to the first.
                host.Top<HelpScreen>().HandleInput(GameHost.Press(Keys.Y));
                // A false result means the index stayed at 1 for the full 4 seconds, twice the
                // 2-second dwell, so the stop held.
                Assert.False(host.RunUntil(() => (int)GameHost.Field(slideshow, "crtSlideIdx") != 1, 4));
                host.Top<HelpScreen>().HandleInput(GameHost.Press(Keys.D));
                // Index 1 is this slideshow's last slide, so going on wraps to 0.
                Assert.True(host.RunUntil(() => (int)GameHost.Field(slideshow, "crtSlideIdx") == 0, 3));

                // The Credits and Score topics show their own slides.
                Assert.Equal(AssetsLibrary.Textures.WhistCredits, FirstSlide(((Array)topics).GetValue(2)));
                Assert.Equal(AssetsLibrary.Textures.WhistScore, FirstSlide(((Array)topics).GetValue(3)));
            }
        }
    }
}
