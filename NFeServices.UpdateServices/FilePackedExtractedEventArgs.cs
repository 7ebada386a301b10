/*
 * Carries the full path of a file just copied into a package.
 */
using System;

namespace NFeServices.UpdateServices
{
	public class FilePackedExtractedEventArgs : EventArgs
	{
		public string FileName
		{
			get;
			set;
		}
	}
}
