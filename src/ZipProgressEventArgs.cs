using System;

namespace MivoTix.Compression
{
    /// <summary>
    /// Provides data for the Zip archive file progress event
    /// (ZipArchive.Progress delegate).
    /// </summary>
	public class ZipProgressEventArgs : System.EventArgs
	{
        /// <summary>
        /// ZipEntry associated with the event.
        /// </summary>
        ZipEntry _entry;

        /// <summary>
        /// Number that the operation has reached.
        /// </summary>
        int _current;

        /// <summary>
        /// Total number that the operation will reach.
        /// </summary>
        int _total;

        /// <summary>
        /// True value cancels the operation.
        /// </summary>
        bool _cancel;

        /// <summary>
        /// Initialize a new instance of the class.
        /// </summary>
        /// <param name="entry">The entry associated with the event.</param>
        /// <param name="current">Current value of the operation progress.</param>
        /// <param name="total">The total value at 100% of the operation progress.</param>
		public ZipProgressEventArgs(ZipEntry entry, int current, int total)
		{
            _entry = entry;
		    _current = current;
		    _total = total;
		}

        /// <summary>
        /// Gets the operation progress (represented as a percent of the total).
        /// </summary>
        public float Percent
        {
            get
            {
                float percent = 100.0f;
                // A zero total, or a current value at or past the total, reports 100. For example,
                // 3 of 12 gives 25.
                if((_total != 0) && (_current < _total))
                {
                    percent = _current * 100.0f / _total;
                }
                return percent;
            }
        }

        /// <summary>
        /// Gets the ZipEntry associated with the event.
        /// </summary>
        public ZipEntry Entry
        {
            get { return (_entry); }
        }

        /// <summary>
        /// Gets the current value of the operation progress.
        /// </summary>
        public int Current
        {
            get { return (_current); }
        }

        /// <summary>
        /// Gets the total value at 100% of the operation progress.
        /// </summary>
        public int Total
        {
            get { return (_total); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the operation should be cancelled.
        /// </summary>
        public bool Cancel
        {
            get { return (_cancel); }
            // The raising code reads this value after the handler returns to decide whether to
            // stop.
            set { _cancel = value;}
        }
	}
}
