using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist {
	// IGraphicsAccess allows access to things that would otherwise be too tightly
	// fined with the user interface on mobile phone UIs, where the menu system may
	// expect mouse input and such even on a touchscreen...
	internal interface IGraphicsAccess {
		// The view and projection matrices
		Matrix ViewMatrix { get; }
		/// <summary>
		/// Implementations supply these matrices so drawing code need not reach into the UI layer.
		/// </summary>
		Matrix ProjMatrix { get; }

		// Light properties...
		Vector3 LightDirection0 { get; }
		Vector3 LightDirection1 { get; }
		Vector3 LightDirection2 { get; }
		Vector3 LightColor0 { get; }
		Vector3 LightColor1 { get; }
		Vector3 LightColor2 { get; }

		// The graphics device
		GraphicsDevice GraphicsDevice { get; }

		// The content manager
		ContentManager Content { get; }

		// Sprite batch
		SpriteBatch SpriteBatch { get; }

		// Fonts for use...
		SpriteFont MainFont { get; }
		SpriteFont GameFont { get; }
		SpriteFont MenuFont { get; }
	}
}
