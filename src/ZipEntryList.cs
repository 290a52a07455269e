using System;
using System.Diagnostics;
using System.Collections;
using System.IO;

namespace MivoTix.Compression
{
	/// <summary>
	/// Implement an IComparer interface to compare instances of ZipEntry objects.
	/// </summary>
	public class ZipEntryLocalFileHeaderComparer : IComparer
	{
		/// <summary>
		/// Implementation of IComparer::Compare member.
		/// </summary>
		/// <param name="x">An object to compare.</param>
		/// <param name="y">An object to compare.</param>
		/// <returns>An Int32 indicating comparison results.</returns>
		public virtual int Compare(Object x, Object y)
		{
			if (false == typeof(ZipEntry).IsInstanceOfType(x))
			{
				throw new System.ArgumentException("Object x is not an instance of type ZipEntry");
			}
			if (false == typeof(ZipEntry).IsInstanceOfType(y))
			{
				throw new System.ArgumentException("Object y is not an instance of type ZipEntry");
			}
			// Entries are ordered by local header offset, which follows their order in the file.
			return (((ZipEntry)x).ArchiveFileOffset.CompareTo(((ZipEntry)y).ArchiveFileOffset));
		}
	}

	/// <summary>
	/// Collection of ZipEntry objects.
	/// </summary>
    public class ZipEntryCollection : System.Collections.ICollection
    {
        /// <summary>
        /// Parent archive for the archive entries in the collection.
        /// </summary>
        ZipArchive _archive;
		
        /// <summary>
        /// Array list of ZipEntry objects in the collection.
        /// </summary>
        ArrayList _zipEntries;

		/// <summary>
		/// Initializes a new instance of the ZipEntryCollection class.
		/// </summary>
		/// <param name="archive">The parent Zip archive.</param>
		internal ZipEntryCollection(ZipArchive archive)
		{
			this._archive = archive;
			this._zipEntries = new System.Collections.ArrayList();
		}

		#region Properties/Indexers

		/// <summary>
		/// Gets an ZipEntry for an individual item in the collection.
		/// </summary>
		public ZipEntry this[int index] 
		{
			get { return (ZipEntry)_zipEntries[index]; }
			// The setter replaces the slot without calling Update, so the archive on disk does not
			// change.
			set { _zipEntries[index] = value; }
		}

		/// <summary>
		/// Gets the total number of entries in the Zip archive.
		/// </summary>
		public virtual int Count 
		{ 
			get { return (_zipEntries.Count); } 
		}

		/// <summary>
		/// Gets the synchronization information for this object instance.
		/// </summary>
		public virtual Object SyncRoot 
		{ 
			get { return (_zipEntries.SyncRoot); } 
		}

		/// <summary>
		/// Gets a value indicating whether this instance of the ZipEntryCollection class
		/// is thread-safe.
		/// </summary>
		public virtual bool IsSynchronized 
		{ 
			get { return (_zipEntries.IsSynchronized); } 
		}

		#endregion

		#region Instance Methods

		/// <summary>
		/// Gets an enumerator object that may be used to iterate the entries (ZipEntry instances)
		/// in the collection.
		/// </summary>
		/// <returns>An enumerator that allows iteration of the entries in the collection.</returns>
        public virtual IEnumerator GetEnumerator()
        {
            return (_zipEntries.GetEnumerator());            
        }

		/// <summary>
		/// Copies the entire collection of ZipEntry objects to a compatible one-dimensional
		/// array, starting at the specified index of the target array.
		/// </summary>
		/// <param name="entries">The one-dimensional ZipEntry array that is the destination 
		/// in which to copy.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		public void CopyTo(ZipEntry[] entries, int index)
		{
			_zipEntries.CopyTo(entries, index);
		}

		/// <summary>
		/// Copies the entire collection of ZipEntry objects to a compatible one-dimensional
		/// System.Array, starting at the specified index of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional System.Array that is the destination 
		/// in which to copy.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		public virtual void CopyTo(System.Array array, int index)
		{
			_zipEntries.CopyTo(array, index);
		}

		/// <summary>
		/// Add a disk file, or all files of a directory and optionally its
		/// subdirectories, to an archive.
		/// </summary>
		/// <param name="entry">Instance of ZipEntry class specifying file to add.</param>
		/// <param name="recursive">True will recursively add the subdirectories of
		/// a directory specified as the entry FullPath; false will add only the files in the
		/// directory.</param>
		/// <returns>Count of the number of files successfully added to
		/// the archive.</returns>
		public int Add(ZipEntry entry, bool recursive)
		{
			Debug.Assert(null != this._archive);
			if (null == entry)
			{
				throw new ArgumentNullException("entry", RS.GetResourceString("Zip EntryNotNull"));
			}

			Stream archiveStream = _archive.GetArchiveStream();
			Debug.Assert(null != archiveStream);
			ZipEntry[] list = new ZipEntry[1];
			list[0] = entry;
			// The entry is wrapped in a one element array because InternalAdd takes a list of
			// entries.
			// Update runs after every add, even one that throws, so adding many entries one at a
			// time rewrites the archive each time.
			try
			{
				return (this._archive.InternalAdd(archiveStream, list, recursive));
			}
			finally
			{
				this._archive.Update();
			}
		}

		/// <summary>
		/// Add the contents of a disk file to the archive.
		/// </summary>
		/// <param name="entry">Instance of ZipEntry class specifying file to add.</param>
		/// <returns>Count of files added to the archive.</returns>
		public int Add(ZipEntry entry)
		{
			return (this.Add(entry, false));
		}

		/// <summary>
		/// Remove a disk file from the archive.
		/// </summary>
		/// <param name="entry">An archive entry to remove, or all files of the directory
		/// if the entry specifies a FullPath property.</param>
		/// <param name="recursive">Specify true to remove
		/// all of the subdirectories in a directory specified as a ZipEntry FullPath.</param>
		public void Remove(ZipEntry entry, bool recursive)
		{
			Debug.Assert(null != this._archive);
			if (null == entry)
			{
				throw new ArgumentNullException("entry", RS.GetResourceString("Zip EntryNotNull"));
			}

			Stream archiveStream = _archive.GetArchiveStream();
			Debug.Assert(null != archiveStream);

			ZipEntry[] list = new ZipEntry[1];
			list[0] = entry;
			// Update follows the removal, even one that throws, so the archive reflects the new
			// entry set.
			try
			{
				this._archive.InternalRemove(archiveStream, list, recursive);
			}
			finally
			{
				this._archive.Update();
			}
		}

		/// <summary>
		/// Remove the file represented by the archive entry.
		/// </summary>
		/// <param name="entry">Archive entry to remove.</param>
		public void Remove(ZipEntry entry)
		{
			this.Remove(entry, false);
		}

		/// <summary>
		/// Extract an ZipEntry in an archive to the disk.
		/// </summary>
		/// <param name="entry">An archive entry to extract, or all files of the directory
		/// if the entry specifies a FullPath property.</param>
		/// <param name="path">The destination path for the file or directory.</param>
		/// <param name="recursive">Specify true to recurse subdirectories.</param>
		public void ExtractTo(ZipEntry entry, string path, bool recursive)
		{
			Debug.Assert(null != this._archive);
			if (null == entry)
			{
				throw new ArgumentNullException("entry", RS.GetResourceString("Zip EntryNotNull"));
			}
			if (null == path)
			{
				throw new ArgumentNullException("path", RS.GetResourceString("Zip PathNotNull"));
			}

			Stream archiveStream = _archive.GetArchiveStream();
			Debug.Assert(null != archiveStream);
			// Extraction does not change the archive, so Update is not called here.
			this._archive.InternalExtractTo(archiveStream, entry, path, recursive);
		}

		/// <summary>
		/// Extract an ZipEntry in an archive to the disk.
		/// </summary>
		/// <param name="entry">Archive entry matching the destination file.</param>
		/// <param name="path">The destination path for the file or directory.</param>
		public void ExtractTo(ZipEntry entry, string path)
		{
			ExtractTo(entry, path, false);
		}

		/// <summary>
		/// Test the integrity of the archive by testing the data encoding and decoding,
		/// and comparing the cyclical redundancy check checksum in the archives file
		/// headers and those computed during data encoding or decoding.
		/// </summary>
		/// <param name="entry">Archive entry to test; may be a directory only if recursive
		/// specified as true.</param>
		/// <param name="recursive">Specify true to recurse subdirectories.</param>
		/// <returns>True if the archive passed the test; false if a file failed the validation.</returns>
		public bool Test(ZipEntry entry, bool recursive)
		{
			Debug.Assert(null != this._archive);
			if (null == entry )
			{
				throw new ArgumentNullException("entry", RS.GetResourceString("Zip EntryNotNull"));
			}

			Stream archiveStream = _archive.GetArchiveStream();
			Debug.Assert(null != archiveStream);
			// Testing only reads the archive, so Update is not called.
			return (this._archive.InternalTest(archiveStream, entry, recursive));
		}

		/// <summary>
		/// Test the integrity of the archive by testing the data encoding and decoding,
		/// and comparing the cyclical redundancy check checksum in the archives file
		/// headers and those computed during data encoding or decoding.
		/// </summary>
		/// <param name="entry">Archive entry to test; may be a directory only if recursive
		/// specified as true.</param>
		/// <returns>True if the archive passed the test; false if a file failed the validation.</returns>
		public bool Test(ZipEntry entry)
		{
			return (this.Test(entry, false));
		}

		/// <summary>
		/// Search for a entry in the array list of the inserted ZipEntry elements, returning the
		/// ZipEntry index when found.
		/// </summary>
		/// <param name="entry">A ZipEntry element to search for.</param>
		/// <returns>The element index in the ZipEntryList, or -1 if not found.</returns>
		public int IndexOf(ZipEntry entry)
		{
			if (null == entry)
			{
				throw new ArgumentNullException("entry", RS.GetResourceString("Zip EntryNotNull"));
			}

			int index;
			int indexFound = -1;
			// The loop stops at the first match, so the lowest index is returned. Matching is by
			// reference, not by file name.
			for (index = 0; ((index < _zipEntries.Count) && (-1 == indexFound)); index++)
			{
				ZipEntry test = (ZipEntry)_zipEntries[index];
				if (entry == test)
				{
					indexFound = index;
				}
			}
			return (indexFound);
		}

		/// <summary>
		/// Search for a entry in the array list of the inserted ZipEntry elements, returning the
		/// ZipEntry index when found.
		/// </summary>
		/// <param name="file">The file name of the entry to search for.</param>
		/// <returns>The element index in the ZipEntryList, or -1 if not found.</returns>
		public int IndexOf(string file)
		{
			int index;
			int indexFound = -1;
			for (index = 0; ((index < _zipEntries.Count) && (-1 == indexFound)); index++)
			{
				ZipEntry test = (ZipEntry)_zipEntries[index];
				// The name comparison is ordinal and case sensitive. A null file matches only an
				// entry with a null FileName.
				if (file == test.FileName)
				{
					indexFound = index;
				}
			}
			return (indexFound);
		}

		/// <summary>
		/// Get the array list containing the entries in the archive.
		/// </summary>
		/// <returns>ArrayList containing the archive entries.</returns>
		internal ArrayList GetZipEntries()
		{
			// The live list is returned, not a copy, so changes made by the caller go straight
			// into the collection.
			return (_zipEntries);
		}
		#endregion
    }
}
