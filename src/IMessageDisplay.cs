using Microsoft.Xna.Framework;

namespace BidWhist {
	// Objects that implement the IMessageDisplay interface are used for popup
	// messages
	internal interface IMessageDisplay : IDrawable, IUpdateable{
		// Activate a message. Parameters:
		//	* message - a string format for the message to now display
		//  * parameters, optional - the then-current parameters for the message, if any
		void ShowMessage(string message, params object[] parameters);
	}
}
