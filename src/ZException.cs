/*
 * An IOException that carries a zlib error code. Message appends a localized description of that
 * code, and serialization round-trips the code under "_errCode".
 */
namespace MivoTix.Compression
{
	using System;
	using System.Threading;
	using System.Runtime.Serialization;

	[Serializable()]
		public class ZException : System.IO.IOException, ISerializable
	{
		private int _errCode;
		
		
		protected ZException(SerializationInfo info, StreamingContext context)
            : base(info, context)
		{
			if(null == info)
			{
				throw(new ArgumentNullException("info"));
			}

			// Throws if the serialized data has no "_errCode" entry.
			this._errCode = info.GetInt32("_errCode");
		}
		
		
		public ZException(string message, int code, Exception inner)
			: base(message, inner)
		{
			this._errCode = code;
		}
		
		public ZException (string message, int code) : base(message)
		{
			this._errCode = code;
		}

		public ZException (string message, Exception inner) : base(message, inner)
		{
		}

		public ZException (string message) : base(message)
		{
		}

		public ZException(int code)
		{
			this._errCode = code;
		}
		
		public ZException()
		{
		}
		
		
		public override unsafe string Message
		{
			get
			{
				// Builds a resource key by prefixing "ZLib " to zlib's text for the code.
				// Constructors that take no code leave it at 0.
				return string.Format(Thread.CurrentThread.CurrentCulture ,"{0} {1}" ,base.Message ,RS.GetResourceString(new string(ZLib.zError(_errCode)).Insert(0, "ZLib ")));
			}
		}
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if(null == info)
			{
				throw(new ArgumentNullException("info"));
			}
			
			info.AddValue("_errCode", _errCode);

			// Stores the base exception's message and inner exception next to the code.
			base.GetObjectData(info, context);
		}		
	}
}
