/*
 * Four background screens, each of which only fills the slideshow it inherits from
 * SlideshowBackScreen with textures in a set order, each texture paired with a number. The base
 * constructor creates that slideshow before these constructors run, so AddSlide can be called here
 * directly.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist
{
    /// <summary>
    /// Slideshow background shown behind the single player menus.
    /// </summary>
    internal sealed class SinglePlayerBackgroundScreen : SlideshowBackScreen
    {
        public SinglePlayerBackgroundScreen()
        {
            // Background is added both first and last, with LobbyBackground between them, so this
            // slideshow holds three slides.
            slideshow.AddSlide(AssetsLibrary.Textures.Background, 1);
            slideshow.AddSlide(AssetsLibrary.Textures.LobbyBackground, 1);
            slideshow.AddSlide(AssetsLibrary.Textures.Background, 1);
        }
    }

    internal sealed class LobbyBackgroundScreen : SlideshowBackScreen
    {
        public LobbyBackgroundScreen()
        {
            slideshow.AddSlide(AssetsLibrary.Textures.LobbyBackground, 2);
            slideshow.AddSlide(AssetsLibrary.Textures.Background, 4);
        }
    }

    internal sealed class OptionsBackgroundScreen : SlideshowBackScreen
    {
        public OptionsBackgroundScreen()
        {
            // The same texture is added twice with different numbers, giving two entries of one
            // image.
            slideshow.AddSlide(AssetsLibrary.Textures.Background, 2);
            slideshow.AddSlide(AssetsLibrary.Textures.Background, 6);
        }
    }

    internal sealed class MultiplayerBackgroundScreen : SlideshowBackScreen
    {
        public MultiplayerBackgroundScreen()
        {
            slideshow.AddSlide(AssetsLibrary.Textures.LobbyBackground, 1.0f);
            slideshow.AddSlide(AssetsLibrary.Textures.Background, 5);
        }
    }
}
