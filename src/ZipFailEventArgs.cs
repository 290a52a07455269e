using System;

namespace MivoTix.Compression
{
    /// <summary>
    /// Provides data for the Zip archive file fail event
    /// (ZipArchive.Fail delegate).
    /// </summary>
	public class ZipFailEventArgs : System.EventArgs
	{
        /// <summary>
        /// ZipEntry associated with the event.
        /// </summary>
        ZipEntry _entry;

	    /// <summary>
        /// Specifies the action to take after a process fails.
	    /// </summary>
        ZipRecoveryAction _recoveryAction;

        /// <summary>
        /// Contains information about the exception that caused the event
        /// to be raised.
        /// </summary>
        Exception _exception;

        /// <summary>
        /// When true, ThrowException causes an exception to be thrown from the
        /// method that raised the Fail event.
        /// </summary>
        bool _throwException;

        /// <summary>
        /// Initialize a new instance of the class.
        /// </summary>
        /// <param name="entry">The ZipEntry associated with the event.</param>
        /// <param name="exception">Contains information about the exception that caused the event
        /// to be raised.</param>
		public ZipFailEventArgs(ZipEntry entry, Exception exception)
		{
            _entry = entry;
		    // Abort is the default when the handler does not choose another recovery action.
		    _recoveryAction = ZipRecoveryAction.Abort;
		    // ThrowException stays false unless a handler sets it, so by default the exception is
		    // not rethrown.
		    _exception = exception;
		}

        /// <summary>
        /// Gets the ZipEntry associated with the event.
        /// </summary>
        public ZipEntry Entry
        {
            get { return (_entry); }
        }

        /// <summary>
        /// Gets an exception object that contains information about the exception
        /// that occurred.
        /// </summary>
        public Exception Exception
        {
            get { return (_exception); }
        }

        /// <summary>
        /// Gets or sets a value indicating the action to take after the process 
        /// causing the exception.
        /// </summary>
        public ZipRecoveryAction RecoveryAction
        {
            get {return (_recoveryAction);}
            // The raising method reads this after the handler returns, so a handler must set it
            // before returning.
            set {_recoveryAction = value;}
        }

        /// <summary>
        /// Gets or sets a value indicating whether throw the exception caused the
        /// event from the method that raised the event.
        /// </summary>
        public bool ThrowException
        {
            get { return (_throwException); }
            set { _throwException = value;}
        }
    }
}
