using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BidWhist {
	// Interface for basic functions...
	internal interface IController {
		// Update the logic and animation
		void Update(float dt);
		
		// Draw the component with an existing set of projection and view matrices as specified by
		// the GraphicsAccess object, which also provides a GraphicsDevice.
		void Draw(IGraphicsAccess ga);
	}

	// Also allow control of the projection and view matrices (for the 3D scene).
	internal interface IMatrixDefaulter {
		/// <summary>
		/// Fills the given matrix through ref; the bool result tells the caller whether it was
		/// filled.
		/// </summary>
		bool GetDefaultMatrix(ref Matrix matrix);
	}
}
