/*
 * Keeps a song catalog and a list of packages, each a filename with a list of song ids, and stores
 * both in one binary file. Load builds a fresh catalog and package array from the file and reports
 * a failure through Reporting instead of throwing. Save writes the same layout back: the songs
 * through Song.Write first, then the packages.
 */
using System;
using System.IO;
using System.Collections.Generic;




namespace CacheTools
{
	class Cache
	{
		public Catalog   catalog     = new Catalog();
		/// <summary>
		/// Starts as an empty array rather than null, so Save on a cache that never loaded still
		/// writes a package count of zero.
		/// </summary>
		public Package[] allPackages = new Package[0];


		public class Package
		{
			public string filename = null;
			public int[]  ids      = null;
		};




		public class Catalog
		{
			public List<Song> songs = new List<Song>();


			public int Count
			{
				get { return songs.Count; }
			}


			public Song GetSongAt(int index)
			{
				return songs[index];
			}


			public Song GetSongBy(int songId)
			{
				// Find returns the first match, or null when no song has this id.
				return songs.Find(song => song.songId == songId);
			}


			public Song GetSongBy(string shortName)
			{
				return songs.Find(song => song.shortName == shortName);
			}


			public Song Add(Song song)
			{
				songs.Add(song);

				return song;
			}


			public Song Replace(Song oldSong, Song newSong)
			{
				// oldSong is matched by reference, since Song does not override Equals. When it is
				// absent, IndexOf gives -1 and the indexer throws ArgumentOutOfRangeException. The
				// new song takes the old one's place, so catalog order is kept.
				songs[songs.IndexOf(oldSong)] = newSong;

				return newSong;
			}
		};




		// the file: int song count, each song as Song.Write writes it,
		// int package count, each package as its filename, int id count, the ids
		public bool Load(string filename)
		{
			try
			{
				BinaryReader reader = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read));
				int          count  = reader.ReadInt32();

				// The catalog is replaced before any song is read, so a read that fails partway
				// leaves the cache holding the songs read up to that point.
				catalog = new Catalog();

				for(int i = 0; i < count; i++)
				{
					Song song = new Song();

					song.Initialize();
					song.Read(reader, false, false);
					catalog.Add(song);
				}

				allPackages = new Package[reader.ReadInt32()];

				for(int i = 0; i < allPackages.Length; i++)
				{
					allPackages[i]          = new Package();
					allPackages[i].filename = reader.ReadString();
					allPackages[i].ids      = new int[reader.ReadInt32()];

					for(int k = 0; k < allPackages[i].ids.Length; k++)
					{
						allPackages[i].ids[k] = reader.ReadInt32();
					}
				}

				reader.Close();
			}
			catch(Exception e)
			{
				Reporting.report("ERROR! Cache.Load: could not load " + filename + ": " + e.Message);
				return false;
			}

			return true;
		}  // end of Load()




		public void Save(string filename)
		{
			BinaryWriter writer = new BinaryWriter(new FileStream(filename, FileMode.Create));

			writer.Write(catalog.Count);

			foreach(Song song in catalog.songs)
			{
				song.Write(writer);
			}

			writer.Write(allPackages.Length);

			foreach(Package pak in allPackages)
			{
				writer.Write(pak.filename);
				writer.Write(pak.ids.Length);

				foreach(int id in pak.ids)
				{
					writer.Write(id);
				}
			}

			writer.Close();
		}  // end of Save()
	};
}
