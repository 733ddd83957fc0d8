/*
 * Runs a small script language over every song in a cache catalog, reading and changing song
 * attributes. Tokenize reads the script file, and GobbleToken splits each trimmed line into raw
 * tokens. IdentifyToken gives those tokens keywords and types. ParseBlock and its helpers then
 * turn the flat token list into a tree of Blocks, branches, selectors and commands. All parsing
 * shares one cursor, tokenIndex, moved by GetNextToken and PushbackToken; any syntax error clears
 * isValid. Execute needs a successful Tokenize first; it points the static _cache and _song at
 * each song in turn and runs the same tree, so state kept in twigs and selectors carries over from
 * song to song.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;




namespace CacheTools
{
	class Scripty
	{
		/// <summary>
		/// Sentinel for "no integer": TokenToInt returns it on failure, and SetAttribute uses it to
		/// leave numeric attributes untouched when the text does not parse.
		/// </summary>
		static int TOKEN_INT_MAGIC = -666;
		/// <summary>
		/// Updated by GetNextToken to the last significant token it returned.
		/// </summary>
		public Token lastToken = null;
		public string filename = null;
		/// <summary>
		/// Flat token list for the whole file, including Comment and Line tokens; GetNextToken
		/// skips those, so parsing sees only significant tokens.
		/// </summary>
		public List<Token> tokens = null;
		/// <summary>
		/// Shared parse cursor: it is the index of the next token to examine, and PushbackToken
		/// moves it back by exactly one.
		/// </summary>
		public int tokenIndex = 0;
		/// <summary>
		/// Top-level Block built by Tokenize; Execute runs it once per catalog song.
		/// </summary>
		public Block root = null;
		/// <summary>
		/// Set true just before parsing and cleared by any parse error; Execute refuses to run
		/// while it is false.
		/// </summary>
		public bool isValid = false;


		// Script-to-Cache processing
		public static Cache _cache = null;
		/// <summary>
		/// The song currently being processed, shared with _cache through static fields so the
		/// nested Line, Clause and Selector classes can reach them. Set, Using and Import change it
		/// while the tree runs.
		/// </summary>
		public static Song  _song = null;




		/// <summary>
		/// IdentifyToken turns Alpha tokens that match a keyword into Command, Branch, Attribute or
		/// Keyword; unmatched words stay Alpha. Line marks the end of a source line, and Comment
		/// holds text after ';'.
		/// </summary>
		public enum TokenType
		{
			None,
			Keyword,
			Command,
			Branch,
			Attribute,
			Alpha,
			Number,
			String,
			Symbol,
			Line,
			Comment
		};


		public enum Keyword
		{
			None      = 0,

			// executing verbs
			If        = 1,
			Elsif     = 2,
			Otherwise = 3,
			Each      = 4,
			Once      = 5,
			Never     = 6,
			And       = 7,
			Or        = 8,
			Set       = 9,
			Print     = 10,
			Println   = 11,
			Using     = 12,
			Export    = 13,
			Import    = 14,
			Macro     = 15,
			Replace   = 16,
			With      = 17,
			To        = 18,

			// song attributes
			SongName      = 19,
			/// <summary>
			/// Id, TrackNumber, YearRecorded, YearReleased, VocalParts and Rating are handled as
			/// integers in SetAttribute and TokenToString; the other attributes are strings.
			/// </summary>
			Id            = 20,
			Shortname     = 21,
			Artist        = 22,
			AlbumTitle    = 23,
			TrackNumber   = 24,
			YearRecorded  = 25,
			YearReleased  = 26,
			VocalParts    = 27,
			GameOrigin    = 28,
			Genre         = 29,
			Rating        = 30,
			Gender        = 31,

			// cues
			Eq       = 32,
			Is       = 33,
			Ne       = 34,
			Not      = 35,
			Within   = 36,
			Contains = 37,

			Plus     = 38,
			/// <summary>
			/// A lone '-' gets Minus. ParseExpression stops at it, and ParseBlock then reports it
			/// as an unexpected token.
			/// </summary>
			Minus    = 39,

			// script structure
			Then	= 40,
			/// <summary>
			/// Then and Do are interchangeable after a branch condition; Do also opens the block of
			/// an each selector.
			/// </summary>
			Do		= 41,
			End		= 42
		};


		/// <summary>
		/// Used by Block.Add(LineType) to choose which Line subclass to create; Unknown creates
		/// nothing.
		/// </summary>
		public enum LineType
		{
			Blank,
			Branch,
			Select,
			Command,
			Unknown
		};


		/// <summary>
		/// Set on each Twig from the branch keyword that opened it; it decides how Twig.Execute
		/// treats the condition.
		/// </summary>
		public enum TwigType
		{
			If,
			Once,
			Never,
			Elsif,
			Otherwise,
			Unknown
		};







		public class Token
		{
			public TokenType type = TokenType.None;
			public Keyword keyword = Keyword.None;
			/// <summary>
			/// Source text of the token; for string constants the quotes are removed and \" is
			/// turned into a plain quote.
			/// </summary>
			public string raw = null;


			public Token()
			{
			}
		};




		public class Expression
		{
			public List<Token> tokens = null;


			public Expression()
			{
				tokens = new List<Token>();
			}


			/// <summary>
			/// Joins the string form of each stored operand in order. Plus tokens are never stored,
			/// so `artist + " live"` with artist "Foo" gives "Foo live". Numbers join as text, so
			/// `1 + 2` gives "12", not 3.
			/// </summary>
			public string Evaluate()
			{
				string result = "";

				foreach(Token token in tokens)
				{
					result += TokenToString(token);
				}
	
				return result;
			}
		};




		/// <summary>
		/// Null becomes the empty string. Numeric attributes change only when the text parses as an
		/// int, so `set track to "x"` or an empty value leaves trackNumber as it was; a value that
		/// parses to -666 is skipped the same way. Keywords that are not attributes fall through
		/// the switch and change nothing.
		/// </summary>
		public static void SetAttribute(Token lhs, string str)
		{
			if(str == null)
			{
				str = "";
			}

			int             val;
			if(int.TryParse(str, out val) == false) val = TOKEN_INT_MAGIC;

			switch(lhs.keyword)
			{
				case Keyword.SongName:      _song.songTitle    = str; break;
				case Keyword.Id:           if(val != TOKEN_INT_MAGIC) _song.songId        = val; break;
				case Keyword.Shortname:     _song.shortName    = str; break;
				case Keyword.Artist:        _song.artistName   = str; break;
				case Keyword.AlbumTitle:    _song.albumTitle   = str; break;
				case Keyword.TrackNumber:  if(val != TOKEN_INT_MAGIC) _song.trackNumber  = val; break;
				case Keyword.YearRecorded: if(val != TOKEN_INT_MAGIC) _song.yearRecorded = val; break;
				case Keyword.YearReleased: if(val != TOKEN_INT_MAGIC) _song.yearReleased = val; break;
				case Keyword.VocalParts:   if(val != TOKEN_INT_MAGIC) _song.vocalParts   = val; break;
				case Keyword.GameOrigin:    _song.gameOrigin   = str; break;
				case Keyword.Genre:         _song.genre        = str; break;
				case Keyword.Rating:       if(val != TOKEN_INT_MAGIC) _song.rating       = val; break;
				case Keyword.Gender:        _song.gender       = str; break;
			}
		}


		/// <summary>
		/// Only Number tokens are parsed, and as a short, so a value outside -32768..32767 makes
		/// short.Parse throw. Any other token type is reported and gives TOKEN_INT_MAGIC.
		/// </summary>
		public static int     TokenToInt(Token token)
		{
			if(token.type == TokenType.Number)
			{
				return short.Parse(token.raw);
			}
			else
			{
				Reporting.report("ERROR! TokenToInt: couldn't get integer value for \"" + token.raw + "\"");
			}

			return TOKEN_INT_MAGIC;
		}


		/// <summary>
		/// Gives the text that expressions and comparisons work on: strings and numbers as written,
		/// attributes as the current song's value. Any other type comes back wrapped as "(raw:...)"
		/// so it shows up clearly in printed output.
		/// </summary>
		public static string  TokenToString(Token token)
		{
			if(token == null)
			{
				return "(null)";
			}
			else if(token.type == TokenType.String)
			{
				return token.raw;
			}
			else if(token.type == TokenType.Attribute)
			{
				switch(token.keyword)
				{
					case Keyword.SongName:     return _song.songTitle;
					case Keyword.Id:           return _song.songId.ToString();
					case Keyword.Shortname:    return _song.shortName;
					case Keyword.Artist:       return _song.artistName;
					case Keyword.AlbumTitle:   return _song.albumTitle;
					case Keyword.TrackNumber:  return _song.trackNumber.ToString();
					case Keyword.YearRecorded: return _song.yearRecorded.ToString();
					case Keyword.YearReleased: return _song.yearReleased.ToString();
					case Keyword.VocalParts:   return _song.vocalParts.ToString();
					case Keyword.GameOrigin:   return _song.gameOrigin;
					case Keyword.Genre:        return _song.genre;
					case Keyword.Rating:       return _song.rating.ToString();
					case Keyword.Gender:       return _song.gender;
                    default:                   return "(attr:" + token.raw + ")";
				}
			}
			else if(token.type == TokenType.Number)
			{
				return token.raw;
			}
			else
			{
				return "(raw:" + token.raw + ")";
			}
		}


		/// <summary>
		/// The match ignores case; null and any other text give Unknown.
		/// </summary>
		public static LineType ToLineType(string str)
		{
			if(str == null)
			{
				return LineType.Unknown;
			}

			switch(str.ToLower())
			{
				case "blank":   return LineType.Blank;
				case "branch":  return LineType.Branch;
				case "select":  return LineType.Select;
				case "command": return LineType.Command;
			}

			return LineType.Unknown;
		}


		/// <summary>
		/// The match ignores case; null and any other text give TwigType.Unknown.
		/// </summary>
		public static TwigType ToTwigType(string str)
		{
			if(str == null)
			{
				return TwigType.Unknown;
			}

			switch(str.ToLower())
			{
				case "if":        return TwigType.If;
				case "once":      return TwigType.Once;
				case "never":     return TwigType.Never;
				case "elsif":     return TwigType.Elsif;
				case "otherwise": return TwigType.Otherwise;
			}

			return TwigType.Unknown;
		}


		/// <summary>
		/// One executable command. verb selects the action, lhs is the attribute that set and using
		/// change, middle is the search text for using, and exp supplies the value or file name.
		/// </summary>
		public class LineCommand : Line
		{
			public LineType type = LineType.Command;
			public Token verb = null;
			public Token lhs = null;
			public Token middle = null;
			public Expression exp = null;


			public LineCommand()
			{
				exp = new Expression();
			}


			/// <summary>
			/// Print and Println differ only in the extra argument passed to Reporting.report.
			/// Every path returns 0.
			/// </summary>
			public override int Execute()
			{
				if(verb.keyword == Keyword.Print)
				{
					Reporting.report(exp.Evaluate(), 0);
				}
				else if(verb.keyword == Keyword.Println)
				{
					Reporting.report(exp.Evaluate());
				}
				else if(verb.keyword == Keyword.Set)
				{
					SetAttribute(lhs, exp.Evaluate());
				}
				else if(verb.keyword == Keyword.Using)
				{
					// Replaces every occurrence of middle's text in the attribute's current value.
					// For example, shortname "song_x" with `using shortname replace "_x" with "b"`
					// gives "songb". String.Replace throws when the search text is empty.
					string result = TokenToString(lhs).Replace(TokenToString(middle), exp.Evaluate());

					SetAttribute(lhs, result);
				}
				else if(verb.keyword == Keyword.Export)
				{
					// The file name is taken relative to the LastScriptDir setting;
					// FileMode.Create overwrites an existing file.
					string path     = Path.Combine(Properties.Settings.Default.LastScriptDir, exp.Evaluate());
					Reporting.report("* Exporting song (" + _song.songTitle + ") to file: " + path);

					BinaryWriter writer = new BinaryWriter(new FileStream(path, FileMode.Create));
					_song.Write(writer);
					writer.Close();
				}
				else if(verb.keyword == Keyword.Import)
				{
					string path     = Path.Combine(Properties.Settings.Default.LastScriptDir, exp.Evaluate());
					Reporting.report("* Importing song from file: " + path);

					// Reporting is muted only while the song is read. The saved flag is restored
					// on both the success and the failure path.
					bool wasEnabled = Reporting.isEnabled;

					try
					{
						BinaryReader reader = new BinaryReader(new FileStream(path, FileMode.Open));
						Song         newsong = new Song();

						newsong.Initialize();

							 Reporting.isEnabled = false;
						newsong.Read(reader, false, false);
						Reporting.isEnabled = wasEnabled;

						// If the file matches the current song by id, short name or title, the
						// current song is replaced. Otherwise the catalog is searched by id, then
						// by short name, to replace a match; with no match the song is added.
						// _song is reassigned in every case, so later lines act on the imported
						// song.
						if
						(
							_song.songId    == newsong.songId  || 
							_song.shortName == newsong.shortName  ||
							_song.songTitle == newsong.songTitle
						)
						{
							_song = _cache.catalog.Replace(_song, newsong);
							Reporting.report("* Replaced current song");
						}
						else
						{
							Song oldsong = _cache.catalog.GetSongBy(newsong.songId);

							if(oldsong == null)
							{
								oldsong = _cache.catalog.GetSongBy(newsong.shortName);
							}

							if(oldsong == null)
							{
								_song = _cache.catalog.Add(newsong);
								Reporting.report("* Added to catalog, new count: " + _cache.catalog.Count);
							}
							else
							{
								_song = _cache.catalog.Replace(oldsong, newsong);
								Reporting.report("* Replaced in catalog: " + _song.shortName);
							}
						}

						reader.Close();
					}
					catch
					{
						Reporting.isEnabled = wasEnabled;
						Reporting.report("* ERROR! Could not load: " + path);
					}
				}
				else if(verb.keyword == Keyword.Macro)
				{
					DoMacro(exp.Evaluate());
				}

				return 0;
			}


			public void DoPackage(string[] args)
			{
				if(args.Length < 3)
				{
					return;
				}

				string filename  = args[1];
				int    songid    = int.Parse(args[2]);
				Cache.Package pak = null;
				int       i;
			

				// Takes the first package whose filename matches exactly, comparing
				// case-sensitively.
				for(i = 0; i < _cache.allPackages.Length; i++)
				{
					if(_cache.allPackages[i].filename == filename)
					{
						pak = _cache.allPackages[i];
						break;
					}
				}

				if(pak == null)
				{
					// add a new package
					if(songid < 0)
					{
						return;
					}

					pak          = new Cache.Package();
					pak.filename = filename;
					pak.ids      = new int[1];
					pak.ids[0]   = songid;

                    // The arrays have a fixed size, so each change copies the array into a List,
                    // edits it and converts it back.
                    List<Cache.Package> paklist = new List<Cache.Package>(_cache.allPackages);
					paklist.Add(pak);

					_cache.allPackages = paklist.ToArray();
					Reporting.report("* New package created: " + filename + " " + songid);
				}
				else
				{
					int songidx = -1;
					
					// find the existing package index
					for(int k = 0; k < pak.ids.Length; k++)
					{
						// songidx stays -1 when the absolute id is not listed; this makes adds
						// skip duplicates and removals skip missing ids.
						if(pak.ids[k] == Math.Abs(songid))
						{
							songidx =  k;
							break;
						}
					}

					if(songid < 0)
					{
						// remove song
						if(songidx >= 0)
						{
							List<int> idslist = new List<int>(pak.ids);
							idslist.RemoveAt(songidx);
							pak.ids = idslist.ToArray();
					
							Reporting.report("* Removed song from package: " + filename + " " + songid);
						}
					}
					else
					{
						// add song
						if(songidx < 0)
						{
							List<int> idslist = new List<int>(pak.ids);
							idslist.Add(songid);
							pak.ids = idslist.ToArray();

							Reporting.report("* Added song to existing package: " + filename + " " + songid);
						}
					}
				}
			}



			/// <summary>
			/// Words are split on single spaces, so two spaces in a row leave an empty word and
			/// shift the later arguments. The macro name is matched without regard to case.
			/// </summary>
			public void DoMacro(string line)
			{
				string[] args = line.Split(' ');

				if(args.Length == 0)
				{
					return;
				}

				switch(args[0].ToLower())
				{
					case "package": DoPackage(args);   break;
					
					default:
						Reporting.report("* Unknown macro: " + args[0].ToLower());
						break;
				}
			}
		};




		public class Clause
		{
			/// <summary>
			/// Ties this clause to the result of the clauses before it; Condition.Evaluate reads
			/// it.
			/// </summary>
			public int        conjunction = 0;  // 0 = begin, 1 = and, -1 = or
			public Token      lhs         = null;
			public Token      oper        = null;
			public Expression exp         = null;
			/// <summary>
			/// Holds the literal strings for within; exp is used by the other operators.
			/// </summary>
			public List<Token> set = null;


			public Clause() 
			{
				exp = new Expression();
				set = new List<Token>();
			}


			/// <summary>
			/// Comparisons use C# string equality and Contains, so they are ordinal and
			/// case-sensitive. within matches the raw text of each listed string. Any other
			/// operator gives false.
			/// </summary>
			public bool Evaluate()
			{
				if(oper.keyword == Keyword.Eq)
				{
					return (TokenToString(lhs) == exp.Evaluate());
				}
				else if(oper.keyword == Keyword.Ne)
				{
					return (TokenToString(lhs) != exp.Evaluate());
				}
				else if(oper.keyword == Keyword.Contains)
				{
					return (TokenToString(lhs).Contains(exp.Evaluate()));
				}
				else if(oper.keyword == Keyword.Within)
				{
					string lstr = TokenToString(lhs);

					foreach(Token tok in set)
					{
						if(lstr == tok.raw)
						{
							return true;
						}
					}
					
					return false;
				}

				return false;
			}
		};




		public class Condition
		{
			public List<Clause> clauses = null;


			public Condition()
			{
				clauses = new List<Clause>();
			}


			/// <summary>
			/// Clauses are evaluated left to right with no precedence. AND folds into the running
			/// result. At an OR the loop stops if the result so far is true, and otherwise takes
			/// the OR clause's value. So `a and b or c` means (a and b) or c, while in `a or b and
			/// c` a true a ends the loop and skips b and c. With no clauses the result is false.
			/// </summary>
			public bool Evaluate()
			{
				bool result = false;

				foreach(Clause clause in clauses)
				{
					bool clauseresult = clause.Evaluate();

					if(clause.conjunction == 0)
					{
						result = clauseresult;
					}
					else if(clause.conjunction > 0)  // AND
					{
						result = result && clauseresult;
					}
					else  // OR
					{
						if(result)
						{
							break;  // the clauses before the OR already hold
						}

						result = clauseresult;
					}
				}

				return result;
			}
		};


		public class Twig
		{
			public TwigType twigType    = TwigType.Unknown;
			public Condition cond       = null;
			/// <summary>
			/// Keeps its value across songs and across Execute calls, because the parsed tree is
			/// reused until the next Tokenize.
			/// </summary>
			private bool     wasTriggered;
			public Block block      = null;


			/// <summary>
			/// A Never twig starts out triggered, so its condition is never evaluated and its block
			/// never runs.
			/// </summary>
			public Twig(TwigType type = TwigType.Unknown)
			{
				 twigType = type;

				if(twigType == TwigType.Never)
				{
					wasTriggered = true;
				}
			}



			/// <summary>
			/// Otherwise twigs fire without a condition (their cond stays null). Other twigs fire
			/// when not yet triggered and their condition holds, and a Once twig then locks itself,
			/// so it runs for the first matching song only. The return value is 0 on a hit and 1 on
			/// a miss, which is what LineBranch uses to stop.
			/// </summary>
			public int Execute()
			{
				if(twigType == TwigType.Otherwise  ||  (wasTriggered == false  &&  cond.Evaluate() == true))
				{
					if(twigType == TwigType.Once)
					{
						wasTriggered = true;
					}

					if(block != null)
					{
						block.Execute();
					}

					return 0;
				}

				return 1;
			}
		};






		/// <summary>
		/// Base step; a Blank line does nothing. Block.Execute ignores the returned value.
		/// </summary>
		public class Line  // an executable step in the script
		{
			public LineType type;


		   	public virtual int Execute()
		   	{
				return 0;
			}
		};




		public class LineBranch : Line
		{
			public LineType    type = LineType.Branch;
			public List<Twig> twigs = null;


			public LineBranch()
			{
				twigs = new List<Twig>();
			}


			/// <summary>
			/// Passing null appends a new Unknown twig, which behaves like If when its condition
			/// holds.
			/// </summary>
			public Twig Add(Twig twig = null)
			{
				if(twig == null)
				{
					twig = new Twig(TwigType.Unknown);
				}

				twigs.Add(twig);

				return twig;
			}


			public Twig AddTwig(TwigType type)
			{
				Twig twig = new Twig(type);

				twigs.Add(twig);

				return twig;
			}


			/// <summary>
			/// Twigs are tried in order and the first hit ends the loop, so at most one block runs
			/// per song, as in an if/elsif/otherwise chain.
			/// </summary>
			public override int Execute()
			{
				foreach(Twig twig in twigs)
				{
					if(twig != null)
					{
						if(twig.Execute() == 0)  // if anything hits, bail out
						{
							break;
						}
					}
				}

				return 0;
			}
		};




		/// <summary>
		/// Backs an each line. For each listed string, the block fires for the first song whose
		/// attribute equals it, and later songs with the same value are skipped. For example, with
		/// `each artist within "A" "B"` the block runs for the first A song and the first B song,
		/// and after both are found doEval turns false and evaluation stops.
		/// </summary>
		public class Selector
		{
			public Token       attr   = null;
			public List<Token> set    = null;
			public bool[]      isDone = null;
			public bool        doEval = true;
			public int         foundCount = 0;

			public Selector()
			{
				set = new List<Token>();
			}


			public bool Evaluate()
			{
				if(doEval == false)
				{
					return false;
				}

				if(isDone == null)
				{
					// Sized lazily from the set on the first call, so the set must be complete
					// before evaluation starts.
					isDone = new bool[set.Count];
				}

				string str = TokenToString(attr);

				for(int i = 0;  i < set.Count;  i++)
				{
					if(isDone[i] == false  &&  str == set[i].raw)
					{
						isDone[i] = true;
						foundCount++;

						if(foundCount == set.Count)
						{
							doEval = false;
						}

						return true;
					}
				}

				return false;
			}
		};




		public class LineSelect : Line
		{
			public LineType type       = LineType.Select;
			public Selector selector = null;
			public Block    block    = null;


			/// <summary>
			/// Both defaults are replaced by ParseSelect once parsing succeeds.
			/// </summary>
			public LineSelect()
			{
				selector = new Selector();
				block    = new Block();
			}


			public override int Execute()
			{
				if(selector.doEval == true)
				{
					if(selector.Evaluate() == true)
					{
						if(block != null)
						{
							block.Execute();
						}

						return 0;
					}
				}

				return 1;
			}
		};




		public class Block
		{
			public List<Line> lines;


			public Block() 
			{
				lines = new List<Line>();
			}


			/// <summary>
			/// A null line is ignored, and the same value is returned to the caller.
			/// </summary>
			public Line Add(Line line)
			{
				if(line != null)
				{
					lines.Add(line);
				}

				return line;
			}


			public Line Add(LineType type)
			{
				Line line = null;

				switch(type)
				{
					case LineType.Blank:   line = new Line();          break;
					case LineType.Branch:  line = new LineBranch();    break;
					case LineType.Select:  line = new LineSelect();    break;
					case LineType.Command: line = new LineCommand();   break;
				}

				if(line != null)
				{
					lines.Add(line);
				}

				return line;
			}


			/// <summary>
			/// Runs every line in order no matter what each returns; stopping early is done only
			/// inside LineBranch.
			/// </summary>
			public int Execute()
			{
				foreach(Line line in lines)
				{
					if(line != null)
					{
						line.Execute();
					}
				}

				return 0;
			}
		};




		/// <summary>
		/// Grammar: `set &lt;attr&gt; to &lt;expr&gt;`, `using &lt;attr&gt; replace &lt;token&gt;
		/// with &lt;expr&gt;`, and `print`, `println`, `export`, `import` or `macro` followed by
		/// `&lt;expr&gt;`. On error it returns the partly filled command, which ParseBlock still
		/// adds; the cleared isValid keeps Execute from ever running it.
		/// </summary>
		public LineCommand ParseCommand()
		{
			LineCommand result = new LineCommand();
			Token       token;

			token = GetNextToken();  // verb

			if(token == null)
			{
				Reporting.report("ERROR! ParseCommand: expected verb, found EOF");
				isValid = false;
			}
			else
			{
				switch(token.keyword)
				{
					case Keyword.Set:
					case Keyword.Print:
					case Keyword.Println:
					case Keyword.Using:
					case Keyword.Export:
					case Keyword.Import:
					case Keyword.Macro:
					
						result.verb = token;

						if(result.verb.keyword == Keyword.Set || result.verb.keyword == Keyword.Using)
						{
							// lhs
							token = GetNextToken();

							if(token == null  ||  token.type != TokenType.Attribute)
							{
								Reporting.report("ERROR! ParseCommand: expected attribute in '" + result.verb.raw + "' command, found \"" + (token == null ? "EOF" : token.raw) + "\"");
								isValid = false;
								return result;
							}
							else
							{
								result.lhs = token;
							}

							token = GetNextToken();

							if(result.verb.keyword == Keyword.Set)
							{
								// 'to'
								if(token == null  ||  token.keyword != Keyword.To)
								{
									Reporting.report("ERROR! ParseCommand: expected 'to' in 'set' command, found \"" + (token == null ? "EOF" : token.raw) + "\"");
									isValid = false;
									return result;
								}
							}
							else
							{
								// 'replace'
								if(token == null  ||  token.keyword != Keyword.Replace)
								{
									Reporting.report("ERROR! ParseCommand: expected 'replace' in 'using' command, found \"" + (token == null ? "EOF" : token.raw) + "\"");
									isValid = false;
									return result;
								}

								// middle
								token = GetNextToken();
								result.middle = token;

								// 'with'	
								token = GetNextToken();

								if(token == null  ||  token.keyword != Keyword.With)
								{
									Reporting.report("ERROR! ParseCommand: expected 'with' in 'using' command, found \"" + (token == null ? "EOF" : token.raw) + "\"");
									isValid = false;
									return result;
								}
							}
						}

						result.exp = ParseExpression();

						break;

					default:
						Reporting.report("ERROR! ParseCommand: expected verb, found \"" + token.raw + "\"");
						isValid = false;
						break;
				}
			}

			return result;
		}  // end of ParseCommand()




		/// <summary>
		/// Collects attribute, number and string operands and drops Plus tokens between them.
		/// Operands placed side by side with no plus are also accepted. Line tokens are skipped, so
		/// an expression can run onto the next source line. It ends at the first other token, such
		/// as a verb, and, or end, which is pushed back for the caller.
		/// </summary>
		public Expression ParseExpression()
		{
			Expression result = new Expression();
			Token      token;


			while((token = GetNextToken()) != null)  
			{
				switch(token.type)
				{
					case TokenType.Attribute:
					case TokenType.Number:
					case TokenType.String:
						result.tokens.Add(token);
						break;

					default:
						if(token.keyword != Keyword.Plus)
						{
							PushbackToken();  // if it's not plus, it goes with the next command
							return result;
						}
						break;
				}
			}

			return result;
		}  // end of ParseExpression()




		/// <summary>
		/// Only consecutive string constants belong to a set, so numbers must be quoted, as in
		/// `track within "1" "2"`. The first other token is pushed back.
		/// </summary>
		public List<Token> ParseSet()
		{
			List<Token> result = new List<Token>();
			Token       token;

			// an expression string, allowing for nothing more than literal String comparisons

			while((token = GetNextToken()) != null)
			{
				if(token.type == TokenType.String)
				{
					result.Add(token);
				}
				else
				{
					PushbackToken();
					break;
				}
			}

			return result;
		}  // end of ParseSet()




		/// <summary>
		/// Grammar: `each &lt;attr&gt; within "s1" "s2" ... do &lt;block&gt; end`. ParseBlock has
		/// already consumed `each`. The inner ParseBlock pushes back the closing end, and this
		/// method reads it again to close the selector.
		/// </summary>
		public LineSelect ParseSelect()
		{
			LineSelect result = new LineSelect();
			Token      token;

		
			token = GetNextToken();

			if(token == null)
			{
				Reporting.report("ERROR! ParseSelect: expected attribute, found EOF");
				isValid = false;
				return result;
			}
			else
			{
				if(token.type != TokenType.Attribute)
				{
					Reporting.report("ERROR! ParseSelect: expected attribute, found \"" + token.raw + "\"");
					isValid = false;
					return result;
				}

				result.selector = new Selector();
				result.selector.attr = token;
			}


			token = GetNextToken();

			if(token == null)
			{
				Reporting.report("ERROR! ParseSelect: expected 'within', found EOF");
				isValid = false;
				return result;
			}
			else
			{
				if(token.keyword != Keyword.Within)
				{
					Reporting.report("ERROR! ParseSelect: expected 'within', found \"" + token.raw + "\"");
					isValid = false;
					return result;
				}
			}


			result.selector.set = ParseSet();


			token = GetNextToken();	

			if(token == null)
			{
				Reporting.report("ERROR! ParseSelect: expected 'do', found EOF");
				isValid = false;
				return result;
			}
			else
			{
				if(token.keyword != Keyword.Do)
				{
					Reporting.report("ERROR! ParseSelect: expected 'do', found \"" + token.raw + "\"");
					isValid = false;
					return result;
				}
			}


			result.block = ParseBlock();


			token = GetNextToken();	

			if(token == null)
			{
				Reporting.report("ERROR! ParseSelect: expected 'end', found EOF");
				isValid = false;
				return result;
			}
			else
			{
				if(token.keyword != Keyword.End)
				{
					Reporting.report("ERROR! ParseSelect: expected 'end', found \"" + token.raw + "\"");
					isValid = false;
					return result;
				}
			}

			return result;
		}  // end of ParseSelect




		/// <summary>
		/// Grammar: `&lt;attr&gt; &lt;op&gt; &lt;expr or string set&gt;`, repeated with and/or.
		/// Each clause takes the conjunction word that came before it; the first gets 0. A token
		/// that is neither and nor or, usually then or do, is pushed back for ParseBranch.
		/// </summary>
		public Condition ParseCondition()
		{
			Condition result = new Condition();
			Clause    clause;
			Token     token;
			int       conjunction = 0;  // no AND/OR at first


			while((token = GetNextToken()) != null)  // condition
			{
				if(token.type != TokenType.Attribute)
				{
					Reporting.report("ERROR! ParseCondition: expected attribute, found \"" + token.raw + "\"");
					isValid = false;
					return result;
				}

				clause = new Clause();
				clause.conjunction = conjunction;
				clause.lhs = token;


				token = GetNextToken();	

				if(token == null)
				{
					Reporting.report("ERROR! ParseCondition: expected comparison, found EOF");
					isValid = false;
					return result;
				}

				switch(token.keyword)
				{
					case Keyword.Eq:
					case Keyword.Is:
					case Keyword.Ne:
					case Keyword.Not:
					case Keyword.Within:
					case Keyword.Contains:
						break;

					default:
						Reporting.report("ERROR! ParseCondition: expected comparison, found \"" + token.raw + "\"");
						isValid = false;
						return result;
				}

			
				clause.oper = token;

				if(token.keyword == Keyword.Within)
				{
					clause.set = ParseSet();
				}
				else
				{
					clause.exp = ParseExpression();
				}

				result.clauses.Add(clause);

				// next condition or then/do?
				token = GetNextToken();

				if(token == null)
				{
					break;  // ParseBranch reports the missing then/do
				}
				else if(token.keyword == Keyword.And)
				{
					conjunction = 1;
				}
				else if(token.keyword == Keyword.Or)
				{
					conjunction = -1;
				}
				else
				{
					PushbackToken();
					break;
				}
			}  // the while()
				

			
			return result;
		}  // end of ParseCondition()




		/// <summary>
		/// Grammar: a leading if, once or never twig with its condition and then/do, then any
		/// number of further twigs, each with a block, and a final end that this method consumes.
		/// Each inner ParseBlock stops at elsif, otherwise or end and pushes it back, so the next
		/// loop pass reads it here.
		/// </summary>
		public LineBranch ParseBranch()
		{
			LineBranch result = new LineBranch();
			Token      token;
			TwigType   twigType;



			while((token = GetNextToken()) != null)
			{

				switch(token.keyword)
				{
					case Keyword.If:        twigType = TwigType.If;        break;
					case Keyword.Once:      twigType = TwigType.Once;      break;
					case Keyword.Never:     twigType = TwigType.Never;     break;
					case Keyword.Elsif:     twigType = TwigType.Elsif;     break;
					case Keyword.Otherwise: twigType = TwigType.Otherwise; break;

					case Keyword.End: return result;  // there's no then/do at the end

					default:
						Reporting.report("ERROR! ParseBranch: unexpected token \"" + token.raw + "\"");
						isValid = false;
						return result;
				}

				Twig twig  = result.AddTwig(twigType);

				if(twigType != TwigType.Otherwise)
				{
					twig.cond  = ParseCondition();
				
					token = GetNextToken();
				
					if(token == null  ||  (token.keyword != Keyword.Then  &&  token.keyword != Keyword.Do))
					{
						Reporting.report("ERROR! ParseBranch: expected 'then' or 'do' after branch condition, found \"" + (token == null ? "EOF" : token.raw) + "\"");
						isValid = false;
						return result;
					}	
				}

				// An otherwise twig reaches this point with no condition and no then/do.
				twig.block = ParseBlock();  // otherwise block
			}	

			return result;
		}  // end of ParseBranch()




		/// <summary>
		/// Reads lines until a token that closes the scope (elsif, otherwise, end) or an error,
		/// then pushes that token back for the enclosing parser. Commands and branches are pushed
		/// back so their parsers see the opening keyword. `each` is consumed here, because
		/// IdentifyToken types it as Keyword, not Branch. At the top level this also ends parsing,
		/// so tokens after a stray end are never parsed.
		/// </summary>
		public Block ParseBlock()
		{
			Block result = new Block();
			Token token;
			bool  didok = false;


			while((token = GetNextToken()) != null)
			{
				switch(token.type)
				{
					case TokenType.Command:
						PushbackToken();
						result.Add(ParseCommand());
						break;

					case TokenType.Branch:
						switch(token.keyword)
						{
							case Keyword.Elsif:
							case Keyword.Otherwise:
								didok = true;
								break;

							case Keyword.If:
							case Keyword.Once:
							case Keyword.Never:
								PushbackToken();
								result.Add(ParseBranch());
								break;
						}

						break;

					default:
						if(token.keyword == Keyword.End)
						{
							didok = true;
						}
						else if(token.keyword == Keyword.Each)
						{
							result.Add(ParseSelect());
						}
						else
						{
							Reporting.report("ERROR! ParseBlock: unexpected token \"" + token.raw + "\"");
							isValid = false;
							didok = true;
						}

						break;
				} // else an unknown token for this scope

				if(didok)
				{
					PushbackToken();  // one end for both 'if' and 'loop'
					break;
				}
			} // end of while()

			return result;
		}  // end of ParseBlock()




		#region // tokenizer



		/// <summary>
		/// Returns the index of the first character at or after start that is not a letter or
		/// digit, or the line length if there is none.
		/// </summary>
		private int FindAlphanumEnd(string line, int start)
		{
			int i = start;

			for(;  i < line.Length;  i++)
			{
				if(char.IsLetterOrDigit(line[i]) == false)
				{
					return i;
				}
			}

			return i;
		}  // end of FindAlphanumEnd




		/// <summary>
		/// Removes one token from the front of the trimmed line through the ref parameter. Empty
		/// input gives null, which Tokenize treats as end of line. The first character decides the
		/// kind: ';' makes the rest of the line a comment, and letters, digits, '-', '+' and '"'
		/// start the other kinds. Anything else is typed None, which Tokenize rejects.
		/// </summary>
		private Token GobbleToken(ref string line)
		{
			line = line.Trim();

			if(line.Length == 0)
			{
				return null;
			}

			Token token = new Token();
			int    i    = 1;

			// first: comments, which can be a multitude of starters
			// (a blank line will return a null, see up there ^)
			if(line[0] == ';')
			{
				token.type = TokenType.Comment;
				token.raw  = line.Substring(1);
				token.raw  = token.raw.Trim();
				line       = "";
				return token;
			}
			else
			// alpha
			if(char.IsLetter(line[0]))
			{
				token.type = TokenType.Alpha;

				for(i = 1;  i < line.Length;  i++)
				{
					if(char.IsLetter(line[i]) == false)
					{
						break;
					}
				}

				// Letters followed straight by a digit, as in "abc1", are taken up to the end of
				// the alphanumeric run and marked invalid. Digits followed by a letter, as in
				// "12ab", get the same treatment below.
				if(i < line.Length  &&  char.IsDigit(line[i]))
				{
					i = FindAlphanumEnd(line, i);
					token.type = TokenType.None;
				}
			}
			else
			// digit (we check for neg numbers in the '-' escape clause)
			if(char.IsDigit(line[0]))
			{
				token.type = TokenType.Number;

				for(i = 1;  i < line.Length;  i++)
				{
					if(char.IsDigit(line[i]) == false)
					{
						break;
					}
				}

				if(i < line.Length  &&  char.IsLetter(line[i]))
				{
					i = FindAlphanumEnd(line, i);
					token.type = TokenType.None;
				}
			}
			else
			// special
			if(line[0] == '-')
			{
				token.type = TokenType.Symbol;  // a treat this as a subtract

				if(line.Length > 1  &&  char.IsDigit(line[1]))
				{
					token.type = TokenType.Number;  // actually it's a negative number

					for(i = 2;  i < line.Length;  i++)
					{
						if(char.IsDigit(line[i]) == false)
						{
							break;
						}
					}

					// A negative number must be followed by the end of the line, whitespace, '+'
					// or '-'. "-12+3" gives "-12", while "-12x" becomes one invalid token.
					if(i != line.Length  &&  line[i] != '+'  &&  line[i] != '-'  &&  char.IsWhiteSpace(line[i]) == false)
					{
						i = FindAlphanumEnd(line, i);
						token.type = TokenType.None;
					}
				}
			}
			else
			// special
			if(line[0] == '+')
			{
				token.type = TokenType.Symbol;
			}
			else
			// special, string constant
			if(line[0] == '"')
			{
				token.type = TokenType.String;

				for(i = 1;  i < line.Length;  i++)
				{
					// A quote directly after a backslash does not end the string. A string with no
					// closing quote is marked invalid.
					if(line[i] == '"'  &&  line[i - 1] != '\\')
					{
						break;
					}
				}

				if(i == line.Length)  // ran out before the closing
				{
					token.type = TokenType.None;
				}
				else
				{
					i += 1;

					// A valid string ends at the end of the line, at whitespace or at '+'. For
					// example, `"say \"hi\"" + x` gives raw `say "hi"`. A letter or digit right
					// after the closing quote makes the token invalid.
					if(i == line.Length  ||  char.IsWhiteSpace(line[i])  ||  line[i] == '+')
					{
						token.raw = line.Substring(1, i - 2);  // leave out the quotes
						token.raw = token.raw.Replace("\\\"", "\"");  // \" to just "

						line = line.Substring(i);  // chop off the end of the string

						return token;  // note: special return
					}
					else
					// don't make "xyz"xyz
					if(char.IsLetterOrDigit(line[i]))
					{
						token.type = TokenType.None;
					}
				}
			}
			else
			{
				token.type = TokenType.None;
			}


			token.raw = line.Substring(0, i);  // chop off the token
			line      = line.Substring(i);     // chop the token off of the base string

			return token;
		}  // end of GobbleToken




		/// <summary>
		/// Skips Comment and Line tokens and leaves tokenIndex one past the token it returns; at
		/// the end it returns null.
		/// </summary>
		public Token GetNextToken()
		{
			if(tokenIndex >= tokens.Count  ||  tokenIndex < 0)
			{					
				return null;
			}

			Token current = null;

			while(tokenIndex < tokens.Count)
			{
				current = tokens[tokenIndex];

				if(current.type != TokenType.Comment  &&  current.type != TokenType.Line)
				{
					tokenIndex++;

					lastToken = current;
					return current;
				}

				tokenIndex++;
			}

			return null;
		}  // end of GetNextToken




		/// <summary>
		/// Steps back one index, not one significant token. Every caller pushes back only right
		/// after a non-null GetNextToken, and that leaves tokenIndex one past the returned token,
		/// so one step lands on it even when comments or line breaks came before it.
		/// </summary>
		public Token PushbackToken()
		{
			tokenIndex--;

			if(tokenIndex < 0)
			{
				tokenIndex = 0;
				return null;
			}
			else
			if(tokenIndex >= tokens.Count)
			{
				return null;
			}

			return tokens[tokenIndex];
		}  // end of PushbackToken




		/// <summary>
		/// Return codes: 0 success, 1 the file could not be opened, 2 an invalid token (with a
		/// 1-based line number), 3 no tokens at all, 7 a parse error. Init runs first, so after a
		/// failed load no previous script can still be executed.
		/// </summary>
		public int Tokenize(string filename)
		{
			Init();

			this.filename = filename;

			StreamReader sr;
			bool         debugTokens = false;  // <<===[[ FLAG! ]]

			try 
			{
				sr = System.IO.File.OpenText(filename);
			}
			catch (System.Exception e) 
			{
				Reporting.report("Could not load script file: " + filename);
				Reporting.report("Error message: " + e);
				return 1;
			}

			string  line;
			int     lineCount = 0;

			tokens = new List<Token>();


			while((line = sr.ReadLine()) != null)
			{
				lineCount++;

				line = line.Trim();

				// A blank line adds one Line token. A non-blank line adds its tokens followed by a
				// Line token, added when GobbleToken runs out of text; a comment empties the line,
				// so one follows it too.
				if(line.Length == 0)
				{
					Token empty = new Token();

					empty.type = TokenType.Line;
					tokens.Add(empty);

					if(debugTokens == true)
					{
						Reporting.report("");
					}
				}
				else
				while(true)
				{
					Token token = GobbleToken(ref line);
					
					if(token == null)
					{
						token = new Token();
						token.type = TokenType.Line;
						tokens.Add(token);
						break;
					}

					IdentifyToken(token);

					if(token.type == TokenType.None)
					{
						Reporting.report("ERROR! Invalid token \"" + token.raw + "\" on line " + lineCount);
						
						sr.Close();
						return 2;
					}

					if(debugTokens == true)
					{
						Reporting.report("Token: " + token.raw);
					}

					tokens.Add(token);
				} // end of while()
			} // end of while()

			sr.Close();

			if(tokens.Count == 0)
			{
				return 3;
			}
			else
			{
				tokenIndex = 0;
				isValid = true;
				root = ParseBlock();

				if(isValid == false)
				{
					return 7;
				}
			}

			return 0;
		}  // end of Tokenize() - the tokenizer




		/// <summary>
		/// Only Alpha and Symbol tokens are looked up, without regard to case. Aliases share
		/// keywords: "band" means Artist, "year" means YearReleased, and "title" means AlbumTitle,
		/// while the song name is "song", "name" or "songname". An unmatched word keeps keyword
		/// None and its Alpha or Symbol type.
		/// </summary>
		public Token IdentifyToken(Token token)
		{
			if(token == null)
			{
				return token;
			}
			else
			if(token.type != TokenType.Alpha  &&  token.type != TokenType.Symbol)
			{
				return token;  // it can't be a verb
			}

			switch(token.raw.ToLower())
			{
				// branch verbs
				case "if":        token.keyword = Keyword.If; break;
				case "elsif":     token.keyword = Keyword.Elsif; break;
				case "otherwise": token.keyword = Keyword.Otherwise; break;
				case "once":      token.keyword = Keyword.Once; break;
				case "each":      token.keyword = Keyword.Each; break;
				case "never":     token.keyword = Keyword.Never; break;
				case "and":       token.keyword = Keyword.And; break;
				case "or":        token.keyword = Keyword.Or; break;

				// execute verbs
				case "set":     token.keyword = Keyword.Set; break;
				case "print":   token.keyword = Keyword.Print; break;
				case "println": token.keyword = Keyword.Println; break;
				case "using":   token.keyword = Keyword.Using; break;
				case "export":  token.keyword = Keyword.Export; break;
				case "import":  token.keyword = Keyword.Import; break;
				case "macro":   token.keyword = Keyword.Macro; break;

				// middle keywords
				case "replace": token.keyword = Keyword.Replace; break;
				case "with":    token.keyword = Keyword.With; break;
				case "to":      token.keyword = Keyword.To; break;

				// these are (mostly) song attribute keywords
				case "song":
				case "name":
				case "songname":
					token.keyword = Keyword.SongName;
					break;

				case "id":
					token.keyword = Keyword.Id;
					break;

				case "shortname":
					token.keyword = Keyword.Shortname;
					break;

				case "artist":
				case "band":
					token.keyword = Keyword.Artist;
					break;

				case "album":
				case "title":
				case "albumtitle":
					token.keyword = Keyword.AlbumTitle;
					break;

				case "track":
				case "num":
				case "number":
				case "tracknum":
				case "tracknumber":
					token.keyword = Keyword.TrackNumber;
					break;

				case "year":
				case "released":
				case "yearreleased":
					token.keyword = Keyword.YearReleased;
					break;

				case "recorded":
				case "yearrecorded":
					token.keyword = Keyword.YearRecorded;
					break;

				case "vocalparts":
				case "vocals":
				case "parts":
					token.keyword = Keyword.VocalParts;
					break;

				case "gameorigin":
				case "origin":
				case "game":
					token.keyword = Keyword.GameOrigin;
					break;

				case "genre":
					token.keyword = Keyword.Genre;
					break;

				case "rating":
					token.keyword = Keyword.Rating;
					break;

				case "gender":
					token.keyword = Keyword.Gender;
					break;

				// these are comparison cues
				case "eq":
					token.keyword = Keyword.Eq;
					break;
				case "ne":
					token.keyword = Keyword.Ne;
					break;
				case "within":
					token.keyword = Keyword.Within;
					break;
				case "contains":
					token.keyword = Keyword.Contains;
					break;

				// these are on-off operators
				case "+":
					token.keyword = Keyword.Plus;
					break;
				case "-":
					token.keyword = Keyword.Minus;
					break;
	
				// these are structural
				case "then":
					token.keyword = Keyword.Then;
					break;
				case "do":
					token.keyword = Keyword.Do;
					break;
				case "end":
					token.keyword = Keyword.End;
					break;

				// problem
				default:
					token.keyword = Keyword.None;
					return token;
			} // done looking for keywords who's lowercase set is known

			// Maps the keyword to a type that the parser dispatches on. Keywords outside the verb
			// and attribute groups, such as each, and, or, then, do and end, become Keyword; '+'
			// and '-' keep the Symbol type.
			switch(token.keyword)
			{
				// these are executable verbs
				case Keyword.Set:
				case Keyword.Print:
				case Keyword.Println:
				case Keyword.Using:
				case Keyword.Export:
				case Keyword.Import:
				case Keyword.Macro:
					token.type = TokenType.Command;
					break;

				// these are branching verbs
				case Keyword.If:
				case Keyword.Elsif:
				case Keyword.Otherwise:
				case Keyword.Once:
				case Keyword.Never:
					token.type = TokenType.Branch;
					break;

				// know these when you see 'em
				case Keyword.SongName:
				case Keyword.Id:
				case Keyword.Shortname:
				case Keyword.Artist:
				case Keyword.AlbumTitle:
				case Keyword.TrackNumber:
				case Keyword.YearRecorded:
				case Keyword.YearReleased:
				case Keyword.VocalParts:
				case Keyword.GameOrigin:
				case Keyword.Genre:
				case Keyword.Rating:
				case Keyword.Gender:
					token.type = TokenType.Attribute;
					break;

				// these can also start with a '-' (see GobbleToken())
				default:
					if(token.type != TokenType.Symbol)
					{
						token.type = TokenType.Keyword;
					}

					break;
			}

			return token;
		}  // end of IdentifyToken()

		#endregion


		public Scripty()
		{
			Init();
		}


		/// <summary>
		/// Clears only the parsed tree and the validity flag; Tokenize replaces tokens and resets
		/// tokenIndex itself.
		/// </summary>
		public void Init()
		{
			root    = null;
			isValid = false;
		}  // end of Init()




		/// <summary>
		/// Returns -1 when no valid script is loaded or cache is null, and 0 after running root
		/// once for every non-null song. Catalog.Count is read again on each pass, so songs added
		/// by import during the run are visited too.
		/// </summary>
		public int Execute(Cache cache)
		{
			bool verbose = false;

			if(isValid == false  ||  root == null)
			{
				Reporting.report("ERROR! Execute: script is not loaded.");
				return -1;
			}


			if(verbose)
			{
				return 0;
			}


			// 
			// execute the script
			// 

			if(cache == null)
			{
				Reporting.report("ERROR! Execute: cache is not loaded.");
				return -1;
			}

			_cache = cache;

			for(int songidx = 0;  songidx < _cache.catalog.Count;  songidx++)
			{
				_song = _cache.catalog.GetSongAt(songidx);
				
				if(_song == null)
				{
					continue;
				}

				// execute the script
				root.Execute();
			}

			return 0;
		}  // end of Execute()




    }; // end of Scripty
}
