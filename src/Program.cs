namespace BidWhist
{
	/// <summary>
	/// The main class.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args)
		{
			// Dispose releases the graphics device and the content once Run returns.
			using (BidWhistGame game = new BidWhistGame())
			{
				game.Run();
			}
		}
	}
}
