/*
 * Metadata of an update package, written as XML by XmlSerializer into the package and read back by
 * getPackageDescriptor.
 */
using System;
using System.Collections.Generic;

namespace NFeServices.UpdateServices
{
	public class PackageDescriptor
	{
		public Guid UpdateID
		{
			get;
			set;
		}
		public string UpdateName
		{
			get;
			set;
		}
		public string Summary
		{
			get;
			set;
		}
		public UpdateTypes UpdateType
		{
			get;
			set;
		}
		/// <summary>
		/// Set by generatePackage to the packed paths, each like "./dir/file".
		/// </summary>
		public List<string> FileList
		{
			get;
			set;
		}
		public bool Downloaded
		{
			get;
			set;
		}
		public string PackageLocation
		{
			get;
			set;
		}
		public List<string> BackupFileList
		{
			get;
			set;
		}
		public AssemblyVersions AssemblyVersions
		{
			get;
			set;
		}
		public string PluginEntryPoint
		{
			get;
			set;
		}
	}
}
