using System;




namespace CacheTools
{
	static class Reporting
	{
		/// <summary>
		/// When false, every report is dropped, including error messages.
		/// </summary>
		public static bool isEnabled = true;


		// lineEnd 0 writes the text without ending the line (print), else the line is ended (println)
		public static void report(string text, int lineEnd = 1)
		{
			if(isEnabled == false)
			{
				return;
			}

			if(lineEnd == 0)
			{
				Console.Write(text);
			}
			else
			{
				Console.WriteLine(text);
			}
		}
	};
}
