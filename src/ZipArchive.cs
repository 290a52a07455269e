using System;
using System.IO;
using System.Collections;
using System.ComponentModel;

namespace MivoTix.Compression
{
	[DefaultEvent("Progress")]
	public partial class ZipArchive : IDisposable
	{
    #region Private instance properties

    /// <summary>
    /// Entries are kept in archive order, each entry's data starting where the previous one ends,
    /// with the central directory after the last entry. The offsets used below are derived from
    /// that order.
    /// </summary>
    private bool _buildTree;
    private bool _storeDirectories;
    private bool _overwriteExisting;
    private bool _isSfx;
    private string _archiveComment;
    private string _includeFilter;
    private string _excludeFilter;
    private CompressionLevel _defaultCompressionLevel;
    private ZipStoreFilePath _filePaths;
    private Stream _archiveStream;
    private bool _hasCentralDirectory;
    private bool _filledCentralDirectory;
    private CentralFileHeaderCollection _fhCD;
    private ZipEntryCollection _zipEntries;

    #endregion 

    #region Constructors

    public ZipArchive(string file, FileMode mode, FileAccess access, FileShare share)
    {
      // Initialize runs first so the defaults exist before OpenArchive reads the stream.
      this.Initialize();
      try
      {
        this._archiveStream = new FileStream(file, mode, access, share);

        // Open the Zip archive
        this.OpenArchive(this._archiveStream);
      }
      catch(Exception e)
      {
        // On failure, only the stream this constructor opened is closed. Every failure surfaces as
        // a ZipException with the original as its inner exception.
        if(this._archiveStream != null)
        {
          this._archiveStream.Close();
        }
        throw new ZipException(RS.GetResourceString("Zip OpenFail"), e);
      }
    }

    public ZipArchive(string file, FileMode mode, FileAccess access)
    {
      this.Initialize();
      try
      {
        this._archiveStream = new FileStream(file, mode, access);

        // Open the Zip archive
        this.OpenArchive(this._archiveStream);
      }
      catch(Exception e)
      {
        if(this._archiveStream != null)
        {
          this._archiveStream.Close();
        }
        throw new ZipException(RS.GetResourceString("Zip OpenFail"), e);
      }
    }

    public ZipArchive(string file, FileMode mode)
    {
      this.Initialize();
      try
      {
        this._archiveStream = new FileStream(file, mode);

        // Open the Zip archive
        this.OpenArchive(this._archiveStream);
      }
      catch(Exception e)
      {
        if(this._archiveStream != null)
        {
          this._archiveStream.Close();
        }
        throw new ZipException(RS.GetResourceString("Zip OpenFail"), e);
      }
    }

    public ZipArchive(Stream stream)
    {
      this._archiveStream = stream;
      this.Initialize();
      try
      {
        // Open the Zip archive
        this.OpenArchive(stream);
      }
      catch(Exception e)
      {
        // The caller's stream is not closed on failure, so it remains the caller's to close.
        throw new ZipException(RS.GetResourceString("Zip OpenFail"), e);
      }
    }

    #endregion

    #region Public interface properties

    public string Comment
    {
      get
      {
        return this._archiveComment;
      }
      set
      {
        this._archiveComment = value;
        // Setting Comment rewrites the central directory at once. It therefore needs an open
        // archive and throws ObjectDisposedException after Close.
        this.Update();
      }
    }

    public ZipEntryCollection Entries
    {
      get
      {
        return this._zipEntries;
      }
    }

    public bool BuildTree
    {
      get
      {
        return this._buildTree;
      }
      set
      {
        this._buildTree = value;
      }
    }

    public bool StoreDirectories
    {
      get
      {
        return this._storeDirectories;
      }
      set
      {
        this._storeDirectories = value;
      }
    }

    public bool OverwriteExisting
    {
      get
      {
        return this._overwriteExisting;
      }
      set
      {
        this._overwriteExisting = value;
      }
    }

    public CompressionLevel DefaultCompressionLevel
    {
      get
      {
        return this._defaultCompressionLevel;
      }
      set
      {
        this._defaultCompressionLevel = value;
      }
    }

    public ZipStoreFilePath FilePaths
    {
      get
      {
        return this._filePaths;
      }
      set
      {
        this._filePaths = value;
      }
    }

    public string IncludeFilter
    {
      get
      {
        return this._includeFilter;
      }
      set
      {
        this._includeFilter = value;
      }
    }

    public string ExcludeFilter
    {
      get
      {
        return this._excludeFilter;
      }
      set
      {
        this._excludeFilter = value;
      }
    }

    public bool HasCentralDirectory
    {
      get
      {
        return this._hasCentralDirectory;
      }
      set
      {
        this._hasCentralDirectory = value;
      }
    }

    public Stream ArchiveStream
    {
      get
      {
        return this._archiveStream;
      }
    }

    #endregion

    #region Public methods

    protected virtual void Dispose(bool disposing)
    {
      lock(this)
      {
        if (disposing && (null != this._archiveStream))
        {
          this._archiveStream.Close();
          // Clearing the field makes later operations fail in GetArchiveStream and makes a second
          // Dispose do nothing. A stream passed to the constructor is closed here as well.
          this._archiveStream = null;
        }
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public int Add(string[] files, CompressionLevel level, bool recursive)
    {
      // Debug.Assert fires only in debug builds; the check that follows is what guards release
      // builds.
      System.Diagnostics.Debug.Assert(null != files);
      if(null == files)
        throw new ArgumentNullException("files", RS.GetResourceString("Zip FilesNotNull"));

      int numFiles = files.Length;
      
      ZipEntry[] entries = new ZipEntry[numFiles];
      for(int i = 0; i < numFiles; i++)
      {
        ZipEntry entry = new ZipEntry(this, files[i], level);
        entries[i] = entry;
      }

      // InternalAdd leaves the central directory overwritten by entry data, so Update must follow
      // it. Update also runs after an abort, a cancel or a throw, covering the entries added so far.
      try
      {
        return this.InternalAdd(this.GetArchiveStream(), entries, recursive);
      }
      finally
      {
        this.Update();
      }
    }

    public int Add(string[] files, CompressionLevel level)
    {
      return this.Add(files, level, false);
    }

    public int Add(string[] files, bool recursive)
    {
      return this.Add(files, this._defaultCompressionLevel, recursive);
    }

    public int Add(string[] files)
    {
      return this.Add(files, this._defaultCompressionLevel);
    }

    public int Add(string file, CompressionLevel level, bool recursive)
    {
      System.Diagnostics.Debug.Assert(null != file);
      if(null == file)
        throw new ArgumentNullException("file", RS.GetResourceString("Zip FileNotNull"));

      ZipEntry[] entries = new ZipEntry[1];
      ZipEntry entry = new ZipEntry(this, file, level);
      entries[0] = entry;

      try
      {
        return this.InternalAdd(this.GetArchiveStream(), entries, recursive);
      }
      finally
      {
        this.Update();
      }
    }

    public int Add(string file, CompressionLevel level)
    {
      return this.Add(file, level, false);
    }

    public int Add(string file, bool recursive)
    {
      return this.Add(file, this._defaultCompressionLevel, recursive);
    }

    public int Add(string file)
    {
      return this.Add(file, this._defaultCompressionLevel, false);
    }

    public void Remove(string[] files, bool recursive)
    {
      System.Diagnostics.Debug.Assert(null != files);
      if(null == files)
        throw new ArgumentNullException("files", RS.GetResourceString("Zip FilesNotNull"));

      int numFiles = files.Length;
      int index;
      ZipEntry[] entries = new ZipEntry[numFiles];
      for(int i = 0; i < numFiles; i++)
      {
        // All names are resolved before anything is removed, so one missing name throws and leaves
        // the archive unchanged.
        index = this._zipEntries.IndexOf(files[i]);
        if(-1 == index)
          throw new ZipException(RS.GetResourceString("Zip EntryNotFound"));
        entries[i] = this._zipEntries[index];
      }

      try
      {
        this.InternalRemove(this.GetArchiveStream(), entries, recursive);
      }
      finally
      {
        this.Update();
      }
    }

    public void Remove(string[] files)
    {
      this.Remove(files, false);
    }

		public void Remove(string file, bool recursive)
    {
      System.Diagnostics.Debug.Assert(null != file);
      if(null == file)
        throw new ArgumentNullException("file", RS.GetResourceString("Zip FileNotNull"));

      int index = this._zipEntries.IndexOf(file);
      if(-1 == index)
        throw new ZipException(RS.GetResourceString("Zip EntryNotFound"));

      ZipEntry[] entries = new ZipEntry[1];
      ZipEntry entry = this._zipEntries[index];
      entries[0] = entry;

      try
      {
        this.InternalRemove(this.GetArchiveStream(), entries, recursive);
      }
      finally
      {
        this.Update();
      }
    }

    public void Remove(string file)
    {
      this.Remove(file, false);
    }

		public void ExtractTo(string path, string file, bool recursive)
		{
      System.Diagnostics.Debug.Assert(null != path);
			if(null == path)
				throw new ArgumentNullException("path", RS.GetResourceString("Zip PathNotNull"));
			
      System.Diagnostics.Debug.Assert(null != file);
			if(null == file)
				throw new ArgumentNullException("file", RS.GetResourceString("Zip FileNotNull"));

			int index = this._zipEntries.IndexOf(file);
      if(index == -1)
        throw new ZipException(RS.GetResourceString("Zip EntryNotFound"));

      ZipEntry entry = this._zipEntries[index];
      this.InternalExtractTo(this.GetArchiveStream(), entry, path, recursive);
		}

    public void ExtractTo(string path, string file)
    {
      this.ExtractTo(path, file, false);
    }

    public void ExtractTo(string path)
    {
			System.Diagnostics.Debug.Assert(null != path);
			if(null == path)
				throw new ArgumentNullException("path", RS.GetResourceString("Zip PathNotNull"));

			this.InternalExtractTo(this.GetArchiveStream(), null, path, true);
    }

    public bool Test(string file, bool recursive)
    {
      System.Diagnostics.Debug.Assert(null != file);
			if(null == file)
				throw new ArgumentNullException("file", RS.GetResourceString("Zip FileNotNull"));

			int index = this._zipEntries.IndexOf(file);
      if(index == -1)
        throw new ZipException(RS.GetResourceString("Zip EntryNotFound"));

      ZipEntry entry = this._zipEntries[index];

      return this.InternalTest(this.GetArchiveStream(), entry, recursive);
    }
    
    public bool Test(string file)
    {
      return this.Test(file, false);
    }

    public bool Test()
    {
      return this.InternalTest(this.GetArchiveStream(), null, true);
    }

    public void Close()
    {
      this.Dispose();
    }

    #endregion

    #region Protected methods

    protected virtual void OnZipProgress(ZipProgressEventArgs args)
    {
      System.Diagnostics.Debug.Assert(null != args);
      if(null != this.Progress)
        Progress(this, args);
    }

    protected virtual void OnZipFilter(ZipFilterEventArgs args)
    {
      System.Diagnostics.Debug.Assert(null != args);
      if(null != this.Filter)
        Filter(this, args);
    }

    protected virtual void OnZipFail(ZipFailEventArgs args)
    {
      System.Diagnostics.Debug.Assert(null != args);
      if(null != this.Fail)
        Fail(this, args);
    }

    #endregion

    #region Internal methods

    /// <summary>
    /// Every public operation goes through here, so any use after Close throws
    /// ObjectDisposedException.
    /// </summary>
    internal Stream GetArchiveStream()
    {
      if(null == this._archiveStream)
        throw new ObjectDisposedException(RS.GetResourceString("Zip StreamNotNull"));

      return this._archiveStream;
    }

    internal int InternalAdd(Stream stream, ZipEntry[] entries, bool recursive)
    {
      System.Diagnostics.Debug.Assert(null != stream);
			System.Diagnostics.Debug.Assert(null != entries);

      int thisIndex = -1;

      ArrayList list = new ArrayList();
      int index;
      int count;
      for(index = 0; index < entries.Length; index++)
      {
        ZipEntry entry = entries[index];
        if(null == entry)
          continue;
        string entryDir = System.IO.Path.GetDirectoryName(entry.FullPath);
        if(entry.IsDirectory)
        {
          DirectoryInfo dir = new DirectoryInfo(entry.FullPath);
          FileSystemInfo info;
          string parentDir;
          // For directory contents, GetEntryName gets the directory's parent as its base rather
          // than the directory itself. A root folder with no parent uses itself.
          if(null != dir.Parent)
            parentDir = dir.Parent.FullName;
          else
            parentDir = dir.FullName;
          // A directory given without recursive adds only its own files. A cancelled Filter event
          // gives no list and cancels the whole Add.
          {
            IList files = recursive ? (IList)this.BuildFileList(entry.FullPath) : GetFilteredFileSystemInfos(dir, this._includeFilter, this._excludeFilter);
            if(null == files)
              return -1;
            ZipEntry fileEntry;
            for(count = 0; count < files.Count; count++)
            {
              info = (FileSystemInfo)files[count];
              fileEntry = new ZipEntry(this, info.FullName, entry.CompressionLevel);
              fileEntry.FileName = this.GetEntryName(fileEntry.FullPath, parentDir);
              // Entries whose computed name is empty are skipped.
              if(fileEntry.FileName.Length > 0)
                list.Add(fileEntry);
            }
          }
        }
        else
        {
          // A file entry gets its own folder as the naming base. Insert(0) puts single files ahead
          // of any directory contents, in reverse order of the input.
          entry.FileName = this.GetEntryName(entry.FullPath, entryDir);
          if(entry.FileName.Length > 0)
            list.Insert(0, entry);
        }
      }

      ArrayList zipEntries = this._zipEntries.GetZipEntries();
			System.Diagnostics.Debug.Assert(null != zipEntries);
      ZipRecoveryAction recovery;
      ZipProgressEventArgs progress;
      ZipEntry addEntry;
      ZipFailEventArgs failArgs;
      ZipException err;
      index = 0;
      while(index < list.Count)
      {
        addEntry = (ZipEntry)list[index];
        try
        {
          this.AddEntry(stream, addEntry);
          // thisIndex ends as the collection index of the last entry added, or -1 when none was
          // added.
          thisIndex = zipEntries.Add(addEntry);
        }
        catch(Exception ex)
        {
          err = new ZipException(RS.GetResourceString("Zip AddFail"), addEntry, ex);
          failArgs = new ZipFailEventArgs(addEntry, err);
          this.OnZipFail(failArgs);
          recovery = failArgs.RecoveryAction;
          // ThrowException takes precedence over RecoveryAction.
          if(failArgs.ThrowException)
            throw err;

          // If the action is Abort, we will exit the loop.
          if(ZipRecoveryAction.Abort == recovery)
            break;

          // Any action other than Ignore retries the same entry.
          if(ZipRecoveryAction.Ignore != recovery)
            continue;
        }

        // Progress is reported only after a success or an Ignore. Cancel stops before the next
        // entry and keeps what was already added.
        count = index + 1;
        progress = new ZipProgressEventArgs(addEntry, count, list.Count);
        this.OnZipProgress(progress);
        if(progress.Cancel)
          break;
        index = count;
      }

      return thisIndex;
    }

    internal void InternalRemove(Stream stream, ZipEntry[] entries, bool recursive)
    {
      System.Diagnostics.Debug.Assert(null != stream);

      ArrayList zipEntries = this._zipEntries.GetZipEntries();
      System.Diagnostics.Debug.Assert(null != zipEntries);
      ArrayList list = new ArrayList();
      int i;
      for(i = 0; i < entries.Length; i++)
      {
        ZipEntry entry = entries[i];
        if(null != entry)
        {
          if(this._zipEntries.IndexOf(entry) == -1)
            throw new ZipException(RS.GetResourceString("Zip EntryNotFound"));

          if(!list.Contains(entry))
          {
            list.Add(entry);
            // A child already queued, through a folder named before its parent, is queued once.
            if(recursive)
              foreach(ZipEntry child in this.GetChildrensOf(entry))
                if(!list.Contains(child))
                  list.Add(child);
          }
        }
      }

      // Sorting by local header position lets the loop below find runs of entries that sit next to
      // each other in the collection. Each run is then removed with a single shift of the data
      // that follows it.
      ZipEntryLocalFileHeaderComparer comparer = new ZipEntryLocalFileHeaderComparer();
      list.Sort(comparer);

      i = 0;
      while(i < list.Count)
      {
        ZipEntry first = (ZipEntry)list[i];
        // Indexes are looked up again on each pass because removing an earlier run shifts the
        // later entries down.
        int firstIndex = this._zipEntries.IndexOf(first);

        int thisIndex = firstIndex;
        int lastIndex = i;
        // This extends the run while the next sorted entry holds the next collection index. With
        // selected indexes 2, 3, 4 and 7, the first run is 2..4 and the next pass handles 7.
        // lastIndex ends one past the run, so lastIndex - i is the run length.
        while(++lastIndex < list.Count)
        {
          ++thisIndex; 
          ZipEntry last = (ZipEntry)list[lastIndex];
          int tempIndex = this._zipEntries.IndexOf(last);

          if(tempIndex != thisIndex)
            break;
        }

        ZipEntry end = (ZipEntry)list[lastIndex-1];

        try
        {
          this.RemoveEntries(stream, first, end);
          zipEntries.RemoveRange(firstIndex, lastIndex-i);
        }
        catch(Exception ex)
        {
          ZipException err;
          if(typeof(ZipException).IsInstanceOfType(ex))
            err = (ZipException)ex;
          else
            err = new ZipException(RS.GetResourceString("Zip RemoveFail"), ex);
          ZipFailEventArgs failArgs = new ZipFailEventArgs(first, err);
          this.OnZipFail(failArgs);
          ZipRecoveryAction recovery = failArgs.RecoveryAction;
          if(failArgs.ThrowException)
            throw err;

          // If the action is Abort, we will exit the loop.
          if(ZipRecoveryAction.Abort == recovery)
            break;

          // Any action other than Ignore retries the same entries.
          if(ZipRecoveryAction.Ignore != recovery)
            continue;
        }

        // The count reported is the number of selected entries handled so far, including the whole
        // run just removed.
        ZipProgressEventArgs progress = new ZipProgressEventArgs(first, lastIndex, list.Count);
        this.OnZipProgress(progress);
        if(progress.Cancel)
          break;
        i = lastIndex;
      }
    }

    /// <summary>
    /// Decompress a zip entry to the specified path.
    /// </summary>
    internal void InternalExtractTo(Stream stream, ZipEntry entry, string destination, bool recursive)
    {
      System.Diagnostics.Debug.Assert(null != stream);
			System.Diagnostics.Debug.Assert(null != destination);

      ArrayList zipEntries = this._zipEntries.GetZipEntries();
      System.Diagnostics.Debug.Assert(null != zipEntries);

      ArrayList list = new ArrayList();
      if(null != entry)
        list.Add(entry);
      // With a null entry and recursive set to false, the list is empty and nothing is extracted.
      if(recursive)
        list.AddRange(this.GetChildrensOf(entry));

      int i = 0;
      while(i < list.Count)
      {
        ZipEntry xEntry = (ZipEntry)list[i];
        try
        {
          this.ExtractToEntry(stream, xEntry, destination);
        }
        catch(Exception ex)
        {
          ZipException err = new ZipException(RS.GetResourceString("Zip ExtractToFail"), xEntry, ex);
          ZipFailEventArgs failArgs = new ZipFailEventArgs(xEntry, err);
          this.OnZipFail(failArgs);
          ZipRecoveryAction recovery = failArgs.RecoveryAction;
          if(failArgs.ThrowException)
            throw err;

          // If the action is Abort, we will exit the loop.
          if(ZipRecoveryAction.Abort == recovery)
            break;

          // Any action other than Ignore retries the same entry.
          if(ZipRecoveryAction.Ignore != recovery)
            continue;
        }

        int count = i + 1;
        ZipProgressEventArgs progress = new ZipProgressEventArgs(xEntry, count, list.Count);
        this.OnZipProgress(progress);
        if(progress.Cancel)
          break;
        i = count;
      }
    }

    internal bool InternalTest(Stream stream, ZipEntry entry, bool recursive)
    {
      System.Diagnostics.Debug.Assert(null != stream);

      ArrayList list = new ArrayList();
      if(null != entry)
        list.Add(entry);
      if(recursive)
        list.AddRange(this.GetChildrensOf(entry));

      bool result = true;
      int i = 0;
      while(i < list.Count)
      {
        ZipEntry xEntry = (ZipEntry)list[i];
        try
        {
          this.TestEntry(stream, xEntry);
        }
        catch(Exception ex)
        {
          // Once any attempt fails, the result stays false, even if a retry of the same entry
          // later succeeds.
          result = false;
          ZipException err = new ZipException(RS.GetResourceString("Zip TestFail"), xEntry, ex);
          ZipFailEventArgs failArgs = new ZipFailEventArgs(xEntry, err);
          this.OnZipFail(failArgs);
          ZipRecoveryAction recovery = failArgs.RecoveryAction;
          if(failArgs.ThrowException)
            throw err;

          // If the action is Abort, we will exit the loop.
          if(ZipRecoveryAction.Abort == recovery)
            break;

          // Any action other than Ignore retries the same entry.
          if(ZipRecoveryAction.Ignore != recovery)
            continue;
        }

        ZipProgressEventArgs progress = new ZipProgressEventArgs(xEntry, i + 1, list.Count);
        this.OnZipProgress(progress);
        if(progress.Cancel)
          break;
        i++;
      }

      return result;
    }

    internal void Update()
    {
      Stream directoryStream = this.GetArchiveStream();
      this.WriteCentralDirectory(directoryStream);
    }

    #endregion

    #region Private methods

		private void Initialize()
		{
			this._archiveComment = "";
			this._storeDirectories = true;
		  this._buildTree = false;
			this._overwriteExisting = false;
			this._defaultCompressionLevel = CompressionLevel.Normal;
			this._filePaths = ZipStoreFilePath.StoreRelativePath;
			this._includeFilter = "";
			this._excludeFilter = "";
			this._hasCentralDirectory = false;
			this._zipEntries = new ZipEntryCollection(this);
			this._fhCD = new CentralFileHeaderCollection();
		}

    /// <summary>
    /// With a null entry the whole collection is returned, which is how ExtractTo(path) and Test()
    /// cover every entry. A file entry yields an empty list. For a directory, the children are the
    /// entries whose names start with its name, excluding the directory itself.
    /// </summary>
    private ArrayList GetChildrensOf(ZipEntry entry)
    {
      ArrayList zipEntries = this._zipEntries.GetZipEntries();
      if(null != entry)
      {
        ArrayList searchList = zipEntries;
        zipEntries = new ArrayList();
        if(entry.IsDirectory)
        {
          for(int i = 0; i < searchList.Count; i++)
          {
            ZipEntry tmp = (ZipEntry)searchList[i];
            if((tmp.FileName.StartsWith(entry.FileName))
              && (tmp.FileName != entry.FileName))
            {
              zipEntries.Add(tmp);
            }
          }
        }
      }
      return zipEntries;
    }

    /// <summary>
    /// Search backwards from the end of the stream for the end of central
    /// directory record and return its offset, or 0 if it was not found.
    /// </summary>
    private static long SearchEndOfCentralDirectory(Stream stream)
    {
      System.Diagnostics.Debug.Assert(null != stream);
      if(null == stream)
        throw new ArgumentNullException("stream", RS.GetResourceString("Zip StreamNotNull"));

      long EndOfCentralDirectoryLocation = 0L;

      // Since there may be a comment stored at the end of the stream, 
      // locate the Central Directory first. It is identified by a 4
      // byte "Magic  Number" (0x06054B50).
      stream.Seek(0, SeekOrigin.End);

      long limit = stream.Length;
      // The search covers at most the last 65535 bytes, or the whole stream when it is shorter. A
      // stream of 4 bytes or fewer is not searched at all and yields 0.
      long FileMaxCommentSize = 65535L;
      if(FileMaxCommentSize > limit)
        FileMaxCommentSize = limit;
      long InputBlockSize = 1024;
      long pos = 4L;
      int ix;
      byte[] buffer = new byte[InputBlockSize+4];
      buffer.Initialize();

			if(pos < FileMaxCommentSize)
			{
				ix = (int)limit;
				do
				{
					// Each pass steps back 1024 bytes but reads up to 1028, so a signature split
					// across two blocks is still seen whole. For a 3000-byte stream the first pass
					// reads 1972..2999 and the second reads 948..1975, sharing four bytes.
					long lix = pos + InputBlockSize;
					if(lix > FileMaxCommentSize)
						pos = FileMaxCommentSize;
					else
						pos = lix;
					long off = limit - pos;
					int size = ix - (int)off;
					int len;
					if(InputBlockSize + 4 < size)
						len = (int)InputBlockSize + 4;
					else
						len = size;

					// A short seek or read ends the search, and the method then returns 0.
					if(off != stream.Seek(off, SeekOrigin.Begin) || len != stream.Read(buffer, 0, len))
						break;

					int i = len - 3;
					if(i > 0)
					{
						do
						{
							i--;
							// The signature 0x06054B50 is stored little-endian, so its bytes
							// appear as 50 4B 05 06. i starts at len - 3 and is decremented before
							// the test, so the first position checked is len - 4 and i + 3 stays
							// inside the bytes read.
							if(buffer[i] == 0x50 && buffer[i + 1] == 0x4b && buffer[i + 2] == 0x05 && buffer[i + 3] == 0x06)
							{
								EndOfCentralDirectoryLocation = i + off;
								break;
							}
						}
						while(i > 0);
						if(EndOfCentralDirectoryLocation != 0)
							break;
					}
				} while(pos < FileMaxCommentSize);
			}

      return EndOfCentralDirectoryLocation;
    }

    private void ReadCentralDirectory(Stream stream)
    {
      System.Diagnostics.Debug.Assert(null != stream);
      if(null == stream)
        throw new ArgumentNullException("stream", RS.GetResourceString("Zip StreamNotNull"));

      try
      {
        // Read the end of central directory header to get the start of the
        // directory offset.
        EndOfCentralDirectory endCD = new EndOfCentralDirectory();
        endCD.Read(stream);

        this._archiveComment = endCD.ArchiveComment;

        // Archives that span disks are refused.
        if(endCD.DiskNumber != 0)
          throw new ZipException(RS.GetResourceString("Zip NoSpan"));

        // Seek to the offset and read all the entries in the directory
        // CentralFileHeaders are not guaranteed to be the same size
        stream.Seek(endCD.OffsetCD, SeekOrigin.Begin);
        // Only entries on this disk are read. Since a nonzero disk number was rejected above,
        // these are all of them.
        this._fhCD = new CentralFileHeaderCollection((int)endCD.ThisDiskEntriesCD);
        for(int i = 0; i < endCD.ThisDiskEntriesCD; i++)
        {
          CentralFileHeader cfh = new CentralFileHeader();
          cfh.Read(stream);

          this._fhCD.Add(cfh);
        }
      }
      catch(System.IO.IOException ex)
      {
        // Only IOException is wrapped here; other failures pass through unchanged.
        throw new ZipException(RS.GetResourceString("Zip ReadCDFail"), ex);
      }
    }

    private void WriteCentralDirectory(Stream stream)
    {
      System.Diagnostics.Debug.Assert(null != stream);

      try
      {
        // Get the global zip entry count.  Then create a class to store all
        // of the local file headers.  This is used to write the central directory.
        int zipEntryCount = this._zipEntries.Count;
        long offset = 0;

        this._fhCD = new CentralFileHeaderCollection(zipEntryCount);
        if(zipEntryCount > 0)
        {
          // Get the local file header entry offset
          ZipEntry lastEntry = this._zipEntries[zipEntryCount-1];
          // The directory goes right after the last entry's data and replaces the previous one in
          // place. For a last entry at offset 1000 with 500 bytes, the directory starts at 1500.
          offset = lastEntry.ArchiveFileSize + lastEntry.ArchiveFileOffset;

          // Loop through and write all the local file headers in order,
          // then copy it to a central directory file header.
          stream.Seek(offset, SeekOrigin.Begin);
          for(int i = 0; i < zipEntryCount; i++)
          {
            CentralFileHeader fh = new CentralFileHeader(this._zipEntries[i]);
            fh.Write(stream);
            this._fhCD.Add(fh);
          }
        }
        else
          stream.Seek(offset, SeekOrigin.Begin);

        // Header offset is the current position of the stream minus the
        // beginning of the first local file header.
        long cdOffset = stream.Position - offset;

        // Create, populate, and then write the end of central directory header
        // to the end of the stream.  This is our zip archive directory structure.
        EndOfCentralDirectory cd = new EndOfCentralDirectory();
        cd.ArchiveComment = this._archiveComment;
        cd.DiskNumber = 0;
        cd.DiskNumberStartCD = 0;
        cd.ThisDiskEntriesCD = (ushort)zipEntryCount;
        cd.TotalEntriesCD = (ushort)zipEntryCount;
        cd.SizeCD = (uint)cdOffset;
        cd.OffsetCD = (uint)offset;
        cd.Write(stream);

        // Set the length of the stream equal to the position of the stream.
        // We have replaced any junk at the end of the file.
        stream.SetLength(stream.Position);

        this._hasCentralDirectory = true;
      }
      catch(Exception e)
      {
        throw new ZipException(RS.GetResourceString("Zip WriteCDFail"), e);
      }
    }

    private int AddEntry(Stream stream, ZipEntry entry)
    {
      System.Diagnostics.Debug.Assert(null != stream);
      System.Diagnostics.Debug.Assert(null != entry);

      entry.SetArchive(this);
      ZipEntry lastEntry;
      int index;
      long threshold = 0;
      index = this._zipEntries.Count;
      if(index > 0)
      {
        lastEntry = this._zipEntries[index-1];
        // New data starts where the last entry's data ends, on top of the central directory
        // written by the previous Update. The archive has a directory again only once Update
        // rewrites it. A last entry at offset 100 with 50 bytes gives a new offset of 150.
        threshold = lastEntry.ArchiveFileSize + lastEntry.ArchiveFileOffset;
      }

      try
      {
        // Create the new Zip entry, then begin to
        // read the contents.
        stream.Seek(threshold, SeekOrigin.Begin);
        // The entry records its own offset before writing, so later shifts and the directory can
        // locate it.
        entry.SetArchiveFileOffset(stream.Position);
        entry.WriteTo(stream);
      }
      catch(IOException e)
      {
        throw new ZipException(RS.GetResourceString("Zip AddError"),e);
      }

      CentralFileHeader fc = new CentralFileHeader(entry);
      // This returns an index in the header list. WriteCentralDirectory rebuilds that list from
      // the entries on every Update.
      return this._fhCD.Add(fc);
    }

    private void ExtractToEntry(Stream stream, ZipEntry entry, string path)
    {
      System.Diagnostics.Debug.Assert(null != stream);
      System.Diagnostics.Debug.Assert(null != entry);
      System.Diagnostics.Debug.Assert(null != path);

      // Create the full path to the file on disk.  Use FileName because
      // it is based on the archive path, not the current machine.
      string filename = null;
      string entryName = entry.FileName;
      // Path.Combine will throw an exception if the file contains invalid
      // filename characters.  For example: "hello|world.txt"
      // contains the pipe character which is invalid.
      try
      {
        filename = System.IO.Path.Combine(path, entryName);
      }
      catch(ArgumentException)
      {
        // This try..catch section attempts to assure that the filename
        // is over-the-top compatible with both Windows and Unix platforms.
        // We use Path to get the list of invalid characters for either.
        // This technique is not perfect only for a couple of reasons:
        // 1. We replace illegal characters with underscore '_'.  This may
        // not be the best choice if multiple illegal characters are adjacent,
        // or if the filename (or a portion of) is only illegal characters. 
        // 2. We don't check for duplicate file names once changed.  If two
        // filenames are adjacent except only one had illegal characters, the
        // underscore replacement could create a duplicate filename.
        char[] invalidFileChars = System.IO.Path.InvalidPathChars;
        if(entryName.LastIndexOfAny(invalidFileChars) < entryName.Length)
        {
          for(int i = 0; i < invalidFileChars.Length; i++)
            entryName = entryName.Replace(invalidFileChars[i], '_');
        }

        filename = System.IO.Path.Combine(path, entryName);
      }

      // The entry must resolve to a location below the destination folder.
      if(!IsWithinFolder(path, filename))
        throw new ZipException(RS.GetResourceString("Zip ExtractError") + filename, entry);
      
      // Create the path if it doesn't exist.
      DirectoryInfo dirInfo = new DirectoryInfo(System.IO.Path.GetDirectoryName(filename));
      if(!dirInfo.Exists)
      {
        // Without BuildTree the destination folders must already exist. A missing folder fails the
        // entry, which is then reported through the Fail event.
        if(this._buildTree)
        {
          dirInfo.Create();
          dirInfo.LastWriteTime = entry.LastModifiedDateTime;
          dirInfo.Attributes = entry.Attributes;
        }
        else
        {
          throw new ZipException(RS.GetResourceString("Zip NoExtractFolder") + filename, entry);
        }
      }

      if(!entry.IsDirectory)
      {
        // If the file already exists, check to see that we are allowed
        // to overwrite it.
        FileMode mode = FileMode.CreateNew;
        if(File.Exists(filename))
        {
          if(!this._overwriteExisting)
            throw new ZipException(RS.GetResourceString("Zip OverWrite") + filename, entry);
          mode = FileMode.Create;
        }

        // Decompress the file then copy the bytes to the extracted
        // file stream.
        Stream inflater = null;
        Stream fileStream = null;
        FileInfo fileInfo = null;
        try
        {
          fileInfo = new FileInfo(filename);
          fileStream = fileInfo.Open(mode, FileAccess.Write, FileShare.Read);
          CRC32 crc32 = new CRC32();

          inflater = new ZStream(
            stream,
            CompressionMode.Decompress, 
            entry.CompressionLevel, 
            CompressionStrategy.DefaultStrategy, 
            -15,
            crc32);

          // Seek into the decompression stream, then copy out everything.
          LocalFileHeader lfh = entry.GetLocalFileHeader();
          // The seek skips the local header so that decompression starts at the entry's data.
          // Exactly UncompressedSize bytes are then copied.
          inflater.Seek(lfh.LocalHeaderSize + entry.ArchiveFileOffset, SeekOrigin.Begin);
          StreamUtilities.StreamCopy(inflater, fileStream, entry.UncompressedSize);

          // We are done, but now make sure the CRC32 values match otherwise
          // the Zip entry is bad.
          if(crc32.Checksum != entry.CRC32)
            throw new ZipBadCrc32Exception(crc32.Checksum, entry);
        }
        catch(IOException e)
        {
          throw new ZipException(RS.GetResourceString("Zip ExtractError"), entry, e);
        }
        finally
        {
          // Close the extracted file first then the inflater.
          if(null != fileStream)
          {
            // The time and attributes are set only after the file is closed, so closing cannot
            // change them. This also runs when extraction failed partway, and then applies to the
            // partial file.
            fileStream.Close();
            if(null != fileInfo)
            {
              fileInfo.LastWriteTime = entry.LastModifiedDateTime;
              fileInfo.Attributes = entry.Attributes;
            }
          }

          if(null != inflater)
          {
            inflater.Close();
          }
        }
      }
    }

    private static bool IsWithinFolder(string folder, string filename)
    {
      string baseFull = (folder.Length == 0)
        ? Directory.GetCurrentDirectory()
        : System.IO.Path.GetFullPath(folder);
      // The trailing separator stops a sibling with the same prefix from passing. With folder
      // C:\out, the path C:\output\a.txt does not start with C:\out\ and is rejected. An empty
      // folder means the current directory.
      if(!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())
        && !baseFull.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
        baseFull += System.IO.Path.DirectorySeparatorChar;
      string targetFull = System.IO.Path.GetFullPath(filename);
      // GetFullPath resolves ".." segments first, so a name like ..\x.txt is judged by where it
      // actually lands. The comparison ignores case on Windows only.
      return targetFull.StartsWith(baseFull, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private void RemoveEntry(Stream stream, ZipEntry entry)
    {
      System.Diagnostics.Debug.Assert(null != stream);
      System.Diagnostics.Debug.Assert(null != entry);

      int index = this._zipEntries.IndexOf(entry);

      // Can we find a the zip entry in our zip collection?
      if(-1 == index)
        throw new ZipException(RS.GetResourceString("Zip EntryNotFound"), entry);

      // This uses the same shifting as RemoveEntries for a single entry. The stream is truncated
      // after the last moved entry, which also cuts off the central directory.
      long fileOffset = entry.ArchiveFileOffset;
      try
      {
        // Go to the position after the file entry and copy all
        // it's data and update the entry header offsets to shift
        // backwards.  When we are done, we are at the end of the
        // array.
        for(int i = index + 1; i < this._zipEntries.Count; i++)
        {
          ZipEntry tmpEntry = this._zipEntries[i];
          long movedBytes = StreamUtilities.StreamCopy(stream, tmpEntry.ArchiveFileOffset, stream, fileOffset, tmpEntry.ArchiveFileSize);
          tmpEntry.SetArchiveFileOffset(fileOffset);
          fileOffset += movedBytes;
        }

        stream.SetLength(fileOffset);
        this._fhCD.RemoveAt(index);
      }
      catch(IOException e)
      {
        throw new ZipException(RS.GetResourceString("Zip RemoveError"), e);
      }
    }
    
    private void RemoveEntries(Stream stream, ZipEntry first, ZipEntry last)
    {
      System.Diagnostics.Debug.Assert(null != stream);
      System.Diagnostics.Debug.Assert(null != first);
      System.Diagnostics.Debug.Assert(null != last);

      int firstIndex = this._zipEntries.IndexOf(first);
      int lastIndex;
      lastIndex = this._zipEntries.IndexOf(last);

      // Can we find a the zip entry in our zip collection?
      if(-1 == firstIndex)
        throw new ZipException(RS.GetResourceString("Zip EntryNotFound"), first);
      if(-1 == lastIndex)
        throw new ZipException(RS.GetResourceString("Zip EntryNotFound"), last);

      // Every entry after the removed range is copied down so that the first one starts where
      // first started, and its stored offset is updated. For example, removing 300 bytes at offset
      // 0 with a 200-byte entry at 300 moves that entry to 0 and leaves the stream 200 bytes long.
      // The central directory is cut off as well, so Update must follow.
      long fileOffset = first.ArchiveFileOffset;
      long movedBytes;
      ZipEntry tmpEntry = null;
      try
      {
        // Go to the position after the file entry and copy all
        // it's data and update the entry header offsets to shift
        // backwards.  When we are done, we are at the end of the
        // array.
        for(int i = lastIndex + 1; i < this._zipEntries.Count; i++)
        {
          ZipEntry movedEntry = this._zipEntries[i];
          movedBytes = StreamUtilities.StreamCopy(stream, movedEntry.ArchiveFileOffset, stream, fileOffset, movedEntry.ArchiveFileSize);
          movedEntry.SetArchiveFileOffset(fileOffset);
          fileOffset += movedBytes;
        }

        stream.SetLength(fileOffset);
        // The header list drops the same index range that the caller removes from the entry list,
        // which keeps both lists aligned by index.
        this._fhCD.RemoveRange(firstIndex, lastIndex - firstIndex + 1);
      }
      catch(IOException e)
      {
        throw new ZipException(RS.GetResourceString("Zip RemoveError"), tmpEntry, e);
      }
    }

    private void TestEntry(Stream stream, ZipEntry entry)
    {
      System.Diagnostics.Debug.Assert(null != stream);
      System.Diagnostics.Debug.Assert(null != entry);

      
      // Directory entries have no data and always pass.
      if(!entry.IsDirectory)
      {
        // Verify the entry by decompressing the file and generating
        // a CRC32 checksum from it.  Then compare it to the original.
        LocalFileHeader lfh = entry.GetLocalFileHeader();
        Stream inflater = null;
        CRC32 crc = new CRC32();
        try
        {
          // The raw stream is positioned before the decompressing stream is created on it.
          stream.Seek(lfh.LocalHeaderSize + entry.ArchiveFileOffset, SeekOrigin.Begin);

          inflater = new ZStream(
            stream,
            CompressionMode.Decompress, 
            entry.CompressionLevel, 
            CompressionStrategy.DefaultStrategy, 
            -15);

          // Read the whole entry through the checksum so we can
          // compare it.
          StreamUtilities.StreamChecksum(inflater, crc, entry.UncompressedSize);

          // The test compares against the entry's CRC32, as extraction does; the local header
          // holds 0 for an entry with a data descriptor.
          if(crc.Checksum != entry.CRC32)
            throw new ZipBadCrc32Exception(crc.Checksum, entry);

        }
        catch(IOException e)
        {
          throw new ZipException(RS.GetResourceString("Zip TestError"), entry, e);
        }
        finally
        {
          if(null != inflater)
          {
            inflater.Close();
          }
        }
      }
    }

    /// <summary>
    /// This method is used to get a list "files" starting from the specified directory.
    /// </summary>
    /// <param name="directory">The directory containing the files to add to the Zip.</param>
    /// <returns>The list of DirectoryInfo/FileInfo in the specified directory.</returns>
    private ArrayList BuildFileList(string directory)
    {
      ArrayList list = new ArrayList();
      System.Diagnostics.Debug.Assert(null != directory);
      if(null != directory && 0 != directory.Length)
      {
        DirectoryInfo info = new DirectoryInfo(directory);
        return this.BuildFilteredFileList(info, this._includeFilter, this._excludeFilter, list);
      }
      return list;
    }

		private ArrayList BuildFilteredFileList(DirectoryInfo info, string include, string exclude, ArrayList filteredList)
		{
			if(null == include || include.Length == 0)
				include = "*.*";

      if(null == info)
        return filteredList;

      // We always want the directories added to the zip list.  Filtering
      // of the files is done at a directory level where we can check the
      // exclude filter.   In addition, the storeDirs are not filtered.
      // Note that recursion is done *first*, since we will add these below
      // the directory entry.
      DirectoryInfo[] dirList = info.GetDirectories();
      // A folder is added before its subfolders, and its subfolders before its own files, so the
      // list reads folder, then subtrees, then files. Folders are added whenever StoreDirectories
      // is set and are never filtered.
      if(this._storeDirectories)
        filteredList.Add(info);

      for(int i = 0; i < dirList.Length; i++)
      {
        DirectoryInfo dirInfo = dirList[i];
        if(null == this.BuildFilteredFileList(dirInfo, include, exclude, filteredList))
          return null;
      }

      // now process the file list. process the new include list first
      // and accumulate that result in a file list. Then, filter them via
      // the exclude list
      ArrayList fileList = new ArrayList();
      // Multiple patterns are separated by Path.PathSeparator, ';' on Windows. Each pattern is
      // matched separately and only in this folder.
      foreach(string incFilter in include.Split(System.IO.Path.PathSeparator))
      {
        // match files based on individual include filter in the list
        FileInfo[] moreFiles = info.GetFiles(incFilter);
        fileList.AddRange(moreFiles);
      }

      if(fileList.Count > 0)
      {
        foreach(string excFilter in exclude.Split(System.IO.Path.PathSeparator))
        {
          // An empty pattern would match every file, so it is skipped, as FilterFiles does.
          if(excFilter.Length == 0)
            continue;
          // match files based on individual exclude filter in the list
          FileInfo[] moreFiles = info.GetFiles(excFilter);
          for(int i = 0; i < moreFiles.Length; i++)
          {
            FileSystemInfo moreFileInfo = moreFiles[i];
            for(int j = 0; j < fileList.Count; j++)
            {
              FileSystemInfo fileInfo = (FileSystemInfo)fileList[j];
              if(moreFileInfo.FullName == fileInfo.FullName)
              {
                fileList.RemoveAt(j);
                break;
              }
            }
          }
        }

        filteredList.AddRange(fileList);
        // Filter is raised only when the include patterns matched something in this folder, even
        // if exclusion then removed every match. The count passed is the running size of the whole
        // list, folders included. A handler that sets Cancel makes the list null.
        ZipFilterEventArgs filterArgs = new ZipFilterEventArgs(info.FullName, (FileSystemInfo[])fileList.ToArray(typeof(FileSystemInfo)), filteredList.Count);
        this.OnZipFilter(filterArgs);
        if(filterArgs.Cancel)
          return null;
      }

			return filteredList;
		}

    /// <summary>
    /// This applies the same include and exclude rules to one folder, with no recursion and no
    /// Filter event.
    /// </summary>
    private static FileSystemInfo[] GetFilteredFileSystemInfos(DirectoryInfo info, string include, string exclude)
    {
      System.Diagnostics.Debug.Assert(null != info);

      // Default copying to everything if the include list is not set.
			if(null == include || include.Length == 0)
				include = "*.*";

      ArrayList toInclude = FilterFiles(info, include);

      if(toInclude.Count > 0)
      {
        // Now filter by the exclude filter with the same method
        // as the include filter.
        foreach(FileSystemInfo excluded in FilterFiles(info, exclude))
        {
          for(int i = 0; i < toInclude.Count; i++)
          {
            if(((FileSystemInfo)toInclude[i]).FullName == excluded.FullName)
            {
              toInclude.RemoveAt(i);
              break;
            }
          }
        }
      }

      return (FileSystemInfo[])toInclude.ToArray(typeof(FileSystemInfo));
    }

    private static ArrayList FilterFiles(DirectoryInfo info, string filter)
    {
      ArrayList fileList = new ArrayList();
      // A null or empty filter gives an empty list, so an empty exclude filter removes nothing.
      if(null != filter && filter.Length > 0)
      {
        foreach(string incFilter in filter.Split(System.IO.Path.PathSeparator))
        {
          // match files based on individual include filter in the list
          FileInfo[] moreFiles = info.GetFiles(incFilter);
          fileList.AddRange(moreFiles);
        }
      }
      return fileList;
    }
    #endregion
    #region Events

    public event ZipProgressEventHandler Progress;
    public event ZipFilterEventHandler Filter;
    public event ZipFailEventHandler Fail;
    
    #endregion 

	}
}
