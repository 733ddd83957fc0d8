/*
 * Runs one script over a cache file: it loads the cache, records the script's folder in settings,
 * tokenizes the script, executes it and saves the cache. A failure before execution returns early
 * without saving, while a nonzero execute result still saves.
 */
using System;
using System.IO;




namespace CacheTools
{
	static class Program
	{
		public static int Main(string[] args)
		{
			if(args.Length < 2)
			{
				Console.WriteLine("Usage: CacheTools.exe CACHEFILE SCRIPTFILE");
				return 1;
			}

			Cache cache = new Cache();

			if(cache.Load(args[0]) == false)
			{
				return 1;
			}

			Properties.Settings.Default.LastScriptDir = Path.GetDirectoryName(Path.GetFullPath(args[1]));

			Scripty scripty = new Scripty();
			int     result  = scripty.Tokenize(args[1]);

			if(result != 0)
			{
				return result;
			}

			result = scripty.Execute(cache);
			cache.Save(args[0]);

			return result;
		}
	};
}
