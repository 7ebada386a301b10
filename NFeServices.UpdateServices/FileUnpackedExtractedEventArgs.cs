/*
 * Carries the path of a file just written out from a package.
 */
using System;

namespace NFeServices.UpdateServices
{
	public class FileUnpackedExtractedEventArgs : EventArgs
	{
		public string FileName
		{
			get;
			set;
		}
	}
}
