/*
 * Typed list of central directory records built on CollectionBase. Headers can be found by
 * reference or by exact file name. Both lookups scan from the start and return the first matching
 * index, or -1.
 */
namespace MivoTix.Compression
{
	using System;

	internal class CentralFileHeaderCollection : System.Collections.CollectionBase
	{

		#region Constructors
		public CentralFileHeaderCollection(int capacity)
		{
			// Presizing avoids regrowth when the number of records is known in advance.
			this.InnerList.Capacity = capacity;
		}

		public CentralFileHeaderCollection()
		{
		}
		#endregion

		#region Indexer
		public CentralFileHeader this[int index]
		{
			get
			{
				return (CentralFileHeader)List[index];
			}
			set
			{
				List[index] = value;
			}
		}

		#endregion

		#region Methods

		public int Add(CentralFileHeader header)
		{
			return List.Add(header);
		}

		public void Remove(CentralFileHeader header)
		{
			List.Remove(header);
		}

		public void RemoveRange(int index, int count)
		{
			// Goes straight to InnerList, so CollectionBase's remove hooks are not called here.
			this.InnerList.RemoveRange(index, count);
		}

		public int IndexOf(CentralFileHeader header)
		{
			if(null == header)
			{
				throw (new ArgumentNullException("value"));
			}
			int fileCount;
			int index = -1;
			for(fileCount = 0; fileCount < List.Count; fileCount++)
			{
				// Compares references, so an equal but separate header is not found.
				if(header == (CentralFileHeader)List[fileCount])
				{
					index = fileCount;
					break;
				}
			}
			return index;
		}

		public int IndexOf(string file)
		{
			int fileCount;
			int index = -1;
			for(fileCount = 0; fileCount < List.Count; fileCount++)
			{
				// String equality is ordinal and case-sensitive. A null file matches a header
				// whose FileName is null.
				if(((CentralFileHeader)List[fileCount]).FileName == file)
				{
					index = fileCount;
					break;
				}
			}
			return index;
		}

		#endregion
	}
}
