using System;
using System.IO;

namespace MivoTix.Compression
{
    /// <summary>
    /// Provides data for the Zip archive file filter event
    /// (ZipArchive.Filter delegate).
    /// </summary>
	public class ZipFilterEventArgs : System.EventArgs
	{
        /// <summary>
        /// Fully qualified path for the directory.
        /// </summary>
        string _directory;

        /// <summary>
        /// File system information objects for directory contents.
        /// </summary>
        FileSystemInfo[] _files;

        /// <summary>
        /// Number of files found by the original search.
        /// </summary>
        int _filesFound;

        /// <summary>
        /// True value cancels the operation.
        /// </summary>
        bool _cancel;

        /// <summary>
        /// Initialize a new instance of the class.
        /// </summary>
        /// <param name="directory">The directory filtered.</param>
        /// <param name="files">All files found in the directory.</param>
        /// <param name="found">The count of all files found in the directory.</param>
		public ZipFilterEventArgs(string directory, FileSystemInfo[] files, int found)
		{
		    _directory = directory;
            // The array is stored as given, so a handler that changes its elements changes the
            // filtered result.
            _files = files;
            // The found count is fixed here and is not updated when the file list is filtered.
            _filesFound = found;
		}

        /// <summary>
        /// Gets the fully qualified directory name being filtered.
        /// </summary>
        public string DirectoryName
        {
            get { return (_directory); }
        }

        /// <summary>
        /// The total number of files found in the directory.
        /// </summary>
        public int FilesFound
        {
            get { return _filesFound; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the operation should be cancelled.
        /// </summary>
        public bool Cancel
        {
            get { return (_cancel); }
            set { _cancel = value;}
        }

        /// <summary>
        /// Gets the filtered list of files found.
        /// </summary>
        /// <returns>An array of file system information objects.</returns>
        public FileSystemInfo[] GetFilteredFiles()
        {
            // The same array instance is returned on every call, not a copy.
            return (_files);
        }
	}
}
