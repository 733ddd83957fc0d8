/*
 * Tests the command-line start from end to end. The constructor writes a four-song cache with one
 * package into a new temporary folder. Run writes a script, calls Program.Main with Console.Out
 * captured and returns what was printed, and Saved reads the cache back. Dispose deletes the
 * folder, so every test starts from the same cache.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]




namespace CacheTools.Tests
{
	// each test writes a cache and a script into a temporary folder and runs the start on them
	public class ScriptTests : IDisposable
	{
		string dir;
		string cacheFile;
		string scriptFile;


		public ScriptTests()
		{
			dir        = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			cacheFile  = Path.Combine(dir, "songs.cache");
			scriptFile = Path.Combine(dir, "test.script");

			Directory.CreateDirectory(dir);

			Cache cache = new Cache();

			cache.catalog.Add(MakeSong(1, "a", "Alpha", "Rock"));
			cache.catalog.Add(MakeSong(2, "b", "Rain", "Pop"));
			cache.catalog.Add(MakeSong(3, "c", "Gamma", "Rock"));
			cache.catalog.Add(MakeSong(4, "d", "Delta", "Jazz"));

			Cache.Package pak = new Cache.Package();
			pak.filename      = "p1.dat";
			pak.ids           = new int[] { 1 };
			cache.allPackages = new Cache.Package[] { pak };

			cache.Save(cacheFile);
		}


		public void Dispose()
		{
			Directory.Delete(dir, true);
		}


		static Song MakeSong(int id, string shortName, string title, string genre)
		{
			Song song = new Song();

			song.Initialize();
			song.songId       = id;
			song.shortName    = shortName;
			song.songTitle    = title;
			song.genre        = genre;
			song.yearReleased = 1990;
			song.rating       = 3;

			return song;
		}


		string Run(string script, out int code, params string[] args)
		{
			File.WriteAllText(scriptFile, script);

			StringWriter output   = new StringWriter();
			TextWriter   original = Console.Out;

			// Console.Out is process-wide, which is why the assembly turns off test
			// parallelization; the finally restores it even if Main throws.
			Console.SetOut(output);

			try
			{
				// With no args the usual cache and script pair is passed; explicit args let a test
				// give Main too few or wrong ones.
				code = Program.Main(args.Length > 0 ? args : new string[] { cacheFile, scriptFile });
			}
			finally
			{
				Console.SetOut(original);
			}

			// Dropping carriage returns lets expected text use \n whatever line ending WriteLine
			// emits.
			return output.ToString().Replace("\r", "");
		}


		string Run(string script)
		{
			int    code;
			string output = Run(script, out code);

			Assert.Equal(0, code);

			return output;
		}


		Cache Saved()
		{
			Cache cache = new Cache();

			Assert.True(cache.Load(cacheFile));

			return cache;
		}


		[Fact]
		public void StartRunsScriptOverEverySongAndSavesCache()
		{
			string output = Run("println id + \" \" + shortname\nset song to \"T\" + id\n");

			// The script runs once per song in catalog order, and the checks below show that Save
			// keeps the package as well as the edited titles.
			Assert.Equal("1 a\n2 b\n3 c\n4 d\n", output);

			Cache cache = Saved();

			Assert.Equal(new[] { "T1", "T2", "T3", "T4" }, cache.catalog.songs.Select(s => s.songTitle));
			Assert.Equal("p1.dat", cache.allPackages.Single().filename);
			Assert.Equal(new[] { 1 }, cache.allPackages.Single().ids);
		}


		[Fact]
		public void StartRefusesMissingArgumentsAndUnloadableCache()
		{
			int    code;
			string output = Run("println id\n", out code, cacheFile);

			Assert.NotEqual(0, code);
			Assert.StartsWith("Usage: ", output);

			// A missing cache file makes Load catch the open failure and report it, so Main
			// returns before it reads the script.
			output = Run("println id\n", out code, Path.Combine(dir, "none.cache"), scriptFile);

			Assert.NotEqual(0, code);
			Assert.StartsWith("ERROR! Cache.Load: could not load ", output);
		}


		[Fact]
		public void InvalidScriptIsReportedAndCacheLeftUnchanged()
		{
			// This snapshot lets the last check show that none of the failing scripts changed the
			// cache, not even the set that comes before the bad token.
			byte[] before = File.ReadAllBytes(cacheFile);
			int    code;
			string output = Run("println id\nset song to \"x\"\nprintln 3abc\n", out code);

			// A bad token gives exit code 2, while the parse errors below give 7.
			Assert.Equal(2, code);
			Assert.Equal("ERROR! Invalid token \"3abc\" on line 3\n", output);

			output = Run("println id\nfrobnicate song\n", out code);

			Assert.Equal(7, code);
			Assert.Equal("ERROR! ParseBlock: unexpected token \"frobnicate\"\n", output);
			Assert.Equal("ERROR! ParseBlock: unexpected token \"-\"\n", Run("println id -", out code));

			// scripts that end inside a command or a condition
			Assert.Equal("ERROR! ParseCommand: expected 'to' in 'set' command, found \"EOF\"\n", Run("set song", out code));
			Assert.Equal("ERROR! ParseCommand: expected 'with' in 'using' command, found \"EOF\"\n", Run("using song replace \"a\"", out code));
			Assert.StartsWith("ERROR! ParseCondition: expected comparison, found EOF\n", Run("if id", out code));
			Assert.Equal("ERROR! ParseBranch: expected 'then' or 'do' after branch condition, found \"EOF\"\n", Run("if id eq 1", out code));
			Assert.Equal(7, code);
			Assert.Equal(before, File.ReadAllBytes(cacheFile));
		}


		[Fact]
		public void ExportedSongLandsBesideScriptAndImportsBack()
		{
			string output = Run("if id eq 1 then\n export shortname + \".song\"\n set song to \"Changed\"\nend\n");

			// The exported file is expected beside the script, in the folder Main stores as
			// LastScriptDir.
			Assert.Contains("* Exporting song (Alpha) to file: " + Path.Combine(dir, "a.song"), output);
			Assert.True(File.Exists(Path.Combine(dir, "a.song")));
			// The export runs before the set, so the file keeps the title Alpha while the cache
			// now holds Changed.
			Assert.Equal("Changed", Saved().catalog.GetSongBy(1).songTitle);

			output = Run("once id eq 2 then\n import \"a.song\"\nend\n");

			Assert.Contains("* Replaced in catalog: a", output);
			Assert.Equal("Alpha", Saved().catalog.GetSongBy(1).songTitle);
			// The import replaced the entry rather than adding one: the title is back to Alpha and
			// the count stays 4.
			Assert.Equal(4, Saved().catalog.Count);
		}


		[Fact]
		public void UnreadableSongFileIsReportedAndOutputGoesOn()
		{
			// Two bytes are too short to hold a song, so reading this file fails.
			File.WriteAllBytes(Path.Combine(dir, "broken.song"), new byte[] { 3, 65 });

			string output = Run("once id eq 1 then\n import \"broken.song\"\nend\nprintln \"after \" + shortname\n");

			Assert.Contains("* ERROR! Could not load: " + Path.Combine(dir, "broken.song"), output);
			// The failed import only prints an error, and the later println still runs for all
			// four songs.
			Assert.EndsWith("after a\nafter b\nafter c\nafter d\n", output);
		}


		[Fact]
		public void SetAndUsingEditAttributes()
		{
			// For song 2 (Pop, Rain) the expected results are: the genre becomes Pop!, and the
			// non-numeric rating leaves 3 in place. The expected 20002, not 2002, means 2000 + id
			// joined the values as text, and replacing a with the id turns Rain into R2in.
			Run("set genre to genre + \"!\"\nset rating to \"high\"\nset year to 2000 + id\nusing song replace \"a\" with id\n");

			Song song = Saved().catalog.GetSongBy(2);

			Assert.Equal("Pop!", song.genre);
			Assert.Equal(3, song.rating);
			Assert.Equal(20002, song.yearReleased);
			Assert.Equal("R2in", song.songTitle);
		}


		[Fact]
		public void BranchesPickOneTwigASong()
		{
			string output = Run(
				"if genre eq \"Rock\" then\n println shortname + \" if\"\n" +
				"elsif genre eq \"Pop\" then\n println shortname + \" elsif\"\n" +
				"otherwise\n println shortname + \" otherwise\"\nend\n" +
				"once genre eq \"Rock\" then\n println \"once \" + shortname\nend\n" +
				"never id eq 1 then\n println \"never\"\nend\n");

			// Traced per song: a matches the if branch and is the first Rock song, so once fires
			// only for a. b takes elsif, c is Rock again but once stays silent, and d falls to
			// otherwise. never prints nothing, even though id eq 1 holds for a.
			Assert.Equal("a if\nonce a\nb elsif\nc if\nd otherwise\n", output);
		}


		[Fact]
		public void ConditionsCompareAndJoin()
		{
			string output = Run(
				"if id ne 1 and song contains \"l\" then\n println shortname + \" ne-and-contains\"\nend\n" +
				"if genre within \"Jazz\" \"Pop\" or id eq 1 then\n println shortname + \" within-or-eq\"\nend\n" +
				"if id eq 9 and id eq 9 or id eq 3 or id eq 2 and id eq 9 then\n println shortname + \" and-before-or\"\nend\n");

			// Traced per song: a fails ne 1 but passes eq 1. b has no l in Rain but Pop is within
			// the list. c matches only id eq 3. For b, id eq 2 joined by and to id eq 9 stays
			// false, so and binds tighter than or. d passes both the first and the second test.
			Assert.Equal("a within-or-eq\nb within-or-eq\nc and-before-or\nd ne-and-contains\nd within-or-eq\n", output);
		}


		[Fact]
		public void EachRunsForFirstSongOfEachValue()
		{
			string output = Run("each genre within \"Rock\" \"Jazz\" do\n println shortname\nend\n");

			// a is the first Rock song and d the first Jazz song; c repeats Rock and is skipped.
			Assert.Equal("a\nd\n", output);
		}


		[Fact]
		public void MacroPackageEditsPackages()
		{
			string output = Run(
				"if id eq 1 then\n macro \"package p2.dat \" + id\n macro \"package p1.dat -1\"\n macro \"frob x\"\nend\n" +
				"if id eq 3 then\n macro \"package p1.dat \" + id\nend\n");

			// On song 1, p2.dat is new and is created with id 1, -1 removes id 1 from p1.dat, and
			// frob is unknown. On song 3, id 3 joins p1.dat.
			Assert.Equal("* New package created: p2.dat 1\n* Removed song from package: p1.dat -1\n* Unknown macro: frob\n* Added song to existing package: p1.dat 3\n", output);

			Cache cache = Saved();

			// New packages are appended, which leaves p1.dat first holding only 3 and p2.dat
			// holding 1.
			Assert.Equal(new[] { "p1.dat", "p2.dat" }, cache.allPackages.Select(p => p.filename));
			Assert.Equal(new[] { 3 }, cache.allPackages[0].ids);
			Assert.Equal(new[] { 1 }, cache.allPackages[1].ids);
		}
	};
}
