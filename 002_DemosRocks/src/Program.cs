using System;

namespace Demos.Rocks
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Sound starts switched off; set this to true to pass sound on to the game.
			bool sound = false;
			using (RocksGame game = new RocksGame(!sound))
			{
				game.Run();
			}
		}
	}
}
