/*
 * Holds one song's attributes and writes or reads them in a fixed binary order. Cache.Load and
 * Cache.Save use this same record for each catalog entry.
 */
using System;
using System.IO;




namespace CacheTools
{
	class Song
	{
		public string songTitle;
		public int    songId;
		public string shortName;
		public string artistName;
		public string albumTitle;
		public int    trackNumber;
		public int    yearRecorded;
		public int    yearReleased;
		public int    vocalParts;
		public string gameOrigin;
		public string genre;
		public int    rating;
		public string gender;


		/// <summary>
		/// Strings start empty rather than null because BinaryWriter.Write(string) throws on null,
		/// so a song can be written straight after Initialize.
		/// </summary>
		public void Initialize()
		{
			songTitle    = "";
			songId       = 0;
			shortName    = "";
			artistName   = "";
			albumTitle   = "";
			trackNumber  = 0;
			yearRecorded = 0;
			yearReleased = 0;
			vocalParts   = 0;
			gameOrigin   = "";
			genre        = "";
			rating       = 0;
			gender       = "";
		}


		/// <summary>
		/// Strings are written length-prefixed and ints as four bytes. This order must match Read
		/// field for field, or every later field and every later song in a cache would be misread.
		/// </summary>
		public void Write(BinaryWriter writer)
		{
			writer.Write(songTitle);
			writer.Write(songId);
			writer.Write(shortName);
			writer.Write(artistName);
			writer.Write(albumTitle);
			writer.Write(trackNumber);
			writer.Write(yearRecorded);
			writer.Write(yearReleased);
			writer.Write(vocalParts);
			writer.Write(gameOrigin);
			writer.Write(genre);
			writer.Write(rating);
			writer.Write(gender);
		}


		// the two flags are kept for the callers; a lone song file needs neither
		public void Read(BinaryReader reader, bool flagA, bool flagB)
		{
			// Reads in Write's order. A stream that ends early throws EndOfStreamException, and
			// Cache.Load turns that into a reported failure.
			songTitle    = reader.ReadString();
			songId       = reader.ReadInt32();
			shortName    = reader.ReadString();
			artistName   = reader.ReadString();
			albumTitle   = reader.ReadString();
			trackNumber  = reader.ReadInt32();
			yearRecorded = reader.ReadInt32();
			yearReleased = reader.ReadInt32();
			vocalParts   = reader.ReadInt32();
			gameOrigin   = reader.ReadString();
			genre        = reader.ReadString();
			rating       = reader.ReadInt32();
			gender       = reader.ReadString();
		}
	};
}
