/*
 * Builds and unpacks System.IO.Packaging packages of update files. generatePackage lists a
 * folder's files as "./"-relative paths, can write a descriptor XML into that folder and add it,
 * then CreatePackage copies each file into a compressed part; extractPackage and
 * extractFileFromPackage copy parts back to disk. Each public operation reports through its
 * callback when one is given and rethrows when it is null, while FilePacked and FileExtracted fire
 * once per file on the thread doing the work. The Async variants run the same methods through
 * delegate BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace NFeServices.UpdateServices
{
	public class PackageServices
	{
		/// <summary>
		/// Part name of the descriptor inside a package.
		/// </summary>
		private const string PACKAGE_DESCRIPTOR_URI = "/Package.Descriptor";
		/// <summary>
		/// Raised after each part is written to disk, with the target file's path.
		/// </summary>
		public event FileUnpackedExtractedEventHandler FileExtracted;
		/// <summary>
		/// Raised after each file is copied into the package, with its full path.
		/// </summary>
		public event FilePackedExtractedEventHandler FilePacked;
		/// <summary>
		/// Returns at once; the result reaches the caller only through callback, since the
		/// BeginInvoke result is not kept.
		/// </summary>
		public void generatePackageAsync(string folder, string packageFileName, PackageCreationExtractionDelegate callback, PackageDescriptor descriptor = null)
		{
			GeneralPurposeDelegate generalPurposeDelegate = delegate
			{
				this.generatePackage(folder, packageFileName, callback, descriptor);
			};
			generalPurposeDelegate.BeginInvoke(null, null);
		}
		/// <summary>
		/// Same pattern as generatePackageAsync, running extractPackage.
		/// </summary>
		public void extractPackageAsync(string packageFileName, string destinationFolder, PackageCreationExtractionDelegate callback)
		{
			GeneralPurposeDelegate generalPurposeDelegate = delegate
			{
				this.extractPackage(packageFileName, destinationFolder, callback);
			};
			generalPurposeDelegate.BeginInvoke(null, null);
		}
		/// <summary>
		/// Packs the folder without writing or adding a descriptor.
		/// </summary>
		public void generatePackage(string folder, string packageFileName, PackageCreationExtractionDelegate callback)
		{
			this.generatePackage(folder, packageFileName, callback, null);
		}
		/// <summary>
		/// On success calls callback with Success true; on any failure calls it with the exception,
		/// or rethrows when callback is null.
		/// </summary>
		public void generatePackage(string folder, string packageFileName, PackageCreationExtractionDelegate callback, PackageDescriptor descriptor)
		{
			try
			{
				// The "./" paths below are relative to the folder; the process-wide current directory
				// is left as it is. An empty or missing folder throws and is reported as failure.
				string[] files = Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories).Select(file => "." + file.Substring(folder.TrimEnd('\\', '/').Length)).ToArray();
				if (files.Length == 0)
				{
					throw new Exception("o diretório informado não existe ou está vazio");
				}
				List<string> list = this.translateFileNames(files);
				if (descriptor != null)
				{
					// FileList shares this list object, so the descriptor entry added below also
					// shows up in descriptor.FileList afterwards, though the saved XML names the
					// descriptor only if that file already sat in the folder.
					descriptor.FileList = list;
					// Writes Package.Descriptor into the source folder itself, so the file stays
					// there after packing.
					this.SaveDescriptor(folder, descriptor);
					// Avoids a duplicate part, which CreatePart rejects, when an earlier run left
					// the descriptor file in the folder.
					if (list.IndexOf("." + PACKAGE_DESCRIPTOR_URI) == -1)
					{
						list.Add("." + PACKAGE_DESCRIPTOR_URI);
					}
				}
				this.CreatePackage(list, packageFileName, folder);
				if (callback != null)
				{
					callback(this, new PackageCreationExtractionEventArgs
					{
						Success = true
					});
					return;
				}
			}
			catch (Exception error)
			{
				if (callback != null)
				{
					callback(this, new PackageCreationExtractionEventArgs
					{
						Success = false,
						Error = error
					});
					return;
				}
				throw error;
			}
		}
		/// <summary>
		/// Writes every part under destinationFolder, creating it and any subfolders, and
		/// overwrites files already there.
		/// </summary>
		public void extractPackage(string packageFileName, string destinationFolder, PackageCreationExtractionDelegate callback)
		{
			try
			{
				using (Package package = Package.Open(packageFileName, FileMode.Open, FileAccess.Read))
				{
					// Creates the folder if missing; its full path anchors each output file.
					DirectoryInfo directoryInfo = Directory.CreateDirectory(destinationFolder);
					foreach (PackagePart part in package.GetParts())
					{
						// E.g. part "/bin/a.dll" becomes "bin\a.dll", combined with the folder's
						// full path.
						string fileName = Path.Combine(directoryInfo.FullName, this.CreateFilenameFromUri(part.Uri, destinationFolder));
						using (Stream partStream = part.GetStream(FileMode.Open, FileAccess.Read))
						{
							using (Stream fileStream = File.Create(fileName))
							{
								byte[] buffer = new byte[4096];
								int count;
								while ((count = partStream.Read(buffer, 0, buffer.Length)) > 0)
								{
									fileStream.Write(buffer, 0, count);
								}
							}
						}
						// Fires once per part, after its file is closed.
						if (this.FileExtracted != null)
						{
							this.FileExtracted(this, new FileUnpackedExtractedEventArgs
							{
								FileName = fileName
							});
						}
					}
				}
				if (callback != null)
				{
					callback(this, new PackageCreationExtractionEventArgs
					{
						Success = true
					});
					return;
				}
			}
			catch (Exception error)
			{
				if (callback != null)
				{
					callback(this, new PackageCreationExtractionEventArgs
					{
						Success = false,
						Error = error
					});
					return;
				}
				throw error;
			}
		}
		/// <summary>
		/// fileToExtract is a part name with or without a leading '/'; a part that does not exist
		/// makes GetPart throw, which is reported like any other failure.
		/// </summary>
		public void extractFileFromPackage(string packageFileName, string fileToExtract, string destinationFileName, PackageCreationExtractionDelegate callback)
		{
			try
			{
				using (Package package = Package.Open(packageFileName, FileMode.Open, FileAccess.Read))
				{
					// Part URIs start at the package root, so the leading '/' is required.
					if (!fileToExtract.StartsWith("/"))
					{
						fileToExtract = "/" + fileToExtract;
					}
					// Creates the target's folder so File.Create below has a path to write into.
					string directoryName = Path.GetDirectoryName(destinationFileName);
					if (!Directory.Exists(directoryName))
					{
						Directory.CreateDirectory(directoryName);
					}
					Uri partUri = new Uri(fileToExtract, UriKind.Relative);
					PackagePart part = package.GetPart(partUri);
					using (Stream partStream = part.GetStream(FileMode.Open, FileAccess.Read))
					{
						using (Stream fileStream = File.Create(destinationFileName))
						{
							byte[] buffer = new byte[4096];
							int count;
							while ((count = partStream.Read(buffer, 0, buffer.Length)) > 0)
							{
								fileStream.Write(buffer, 0, count);
							}
						}
					}
					if (this.FileExtracted != null)
					{
						this.FileExtracted(this, new FileUnpackedExtractedEventArgs
						{
							FileName = destinationFileName
						});
					}
				}
				if (callback != null)
				{
					callback(this, new PackageCreationExtractionEventArgs
					{
						Success = true
					});
					return;
				}
			}
			catch (Exception error)
			{
				if (callback != null)
				{
					callback(this, new PackageCreationExtractionEventArgs
					{
						Success = false,
						Error = error
					});
					return;
				}
				throw error;
			}
		}
		/// <summary>
		/// Passes a callback that throws on failure, wrapping the original error, so callers of
		/// this method see an exception rather than a flag.
		/// </summary>
		public void extractPackageDescriptorFile(string packageFileName, string destinationFile)
		{
			this.extractFileFromPackage(packageFileName, PACKAGE_DESCRIPTOR_URI, destinationFile, delegate(object s, PackageCreationExtractionEventArgs x)
			{
				if (!x.Success)
				{
					throw new Exception("falha na extração do descritor do pacote", x.Error);
				}
			});
		}
		/// <summary>
		/// Extracts the descriptor to a temporary file, deleted once read, then deserializes it; DTDs
		/// and external resolution are disabled while reading.
		/// </summary>
		public PackageDescriptor getPackageDescriptor(string packageFileName)
		{
			// GetTempFileName creates an empty file, which the extraction then overwrites.
			string tempFileName = Path.GetTempFileName();
			XDocument xDocument;
			try
			{
				this.extractPackageDescriptorFile(packageFileName, tempFileName);
				using (XmlReader xmlReader = XmlReader.Create(tempFileName, new XmlReaderSettings
				{
					DtdProcessing = DtdProcessing.Prohibit,
					XmlResolver = null
				}))
				{
					xDocument = XDocument.Load(xmlReader);
				}
			}
			finally
			{
				// Runs whether extraction or parsing succeeds or fails, so the temporary file is
				// removed in both cases.
				File.Delete(tempFileName);
			}
			// Reads from the loaded XDocument, since the file is already deleted.
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(PackageDescriptor));
			return xmlSerializer.Deserialize(xDocument.CreateReader()) as PackageDescriptor;
		}
		/// <summary>
		/// Expects paths relative to folder; FileMode.Create replaces any existing package file.
		/// </summary>
		private void CreatePackage(List<string> files, string packageFileName, string folder)
		{
			using (Package package = Package.Open(packageFileName, FileMode.Create))
			{
				foreach (string file in files)
				{
					// "./dir/file" becomes the part URI "/dir/file"; the leading dot is dropped first,
					// since Mono's CreatePartUri would keep it as "/./dir/file".
					Uri partUri = PackUriHelper.CreatePartUri(new Uri(file.Substring(1), UriKind.Relative));
					// Each part gets the same content type and maximum compression.
					PackagePart part = package.CreatePart(partUri, this.GetMimeType(file), CompressionOption.Maximum);
					// Path.Combine(folder, "./bin/a.dll") keeps the "./", which the file system
					// resolves against folder.
					using (FileStream fileStream = new FileStream(Path.Combine(folder, file), FileMode.Open, FileAccess.Read))
					{
						this.CopyStream(fileStream, part.GetStream());
						if (this.FilePacked != null)
						{
							this.FilePacked(this, new FilePackedExtractedEventArgs
							{
								FileName = this.getFullFileName(Path.Combine(folder, file))
							});
						}
					}
				}
			}
		}
		/// <summary>
		/// Copies in 4096-byte chunks until Read returns 0; neither stream is closed here.
		/// </summary>
		private void CopyStream(Stream source, Stream target)
		{
			byte[] buffer = new byte[4096];
			int count;
			while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
			{
				target.Write(buffer, 0, count);
			}
		}
		/// <summary>
		/// The file name is not inspected; one generic content type serves all parts.
		/// </summary>
		private string GetMimeType(string fileName)
		{
			return "application/unknown";
		}
		/// <summary>
		/// Part names need '/' separators, so Windows separators are converted.
		/// </summary>
		private List<string> translateFileNames(string[] files)
		{
			List<string> list = new List<string>();
			foreach (string file in files)
			{
				list.Add(file.Replace("\\", "/"));
			}
			return list;
		}
		/// <summary>
		/// Unescapes the part URI (e.g. "%20" to a space) and switches to '\' separators;
		/// ensurePath then creates the subfolder and returns the name relative to baseDirectory.
		/// </summary>
		private string CreateFilenameFromUri(Uri uri, string baseDirectory)
		{
			string uriString = Uri.UnescapeDataString(uri.ToString());
			uriString = uriString.Replace("/", "\\");
			return this.ensurePath(uriString, baseDirectory);
		}
		/// <summary>
		/// Strips one leading '\' so Path.Combine does not treat the name as rooted, creates the
		/// parent folder under baseDirectory, and returns the relative name, not the combined path.
		/// </summary>
		private string ensurePath(string fileName, string baseDirectory)
		{
			if (fileName.StartsWith("\\"))
			{
				fileName = fileName.Remove(0, 1);
			}
			string path = Path.Combine(baseDirectory, fileName);
			string directoryName = Path.GetDirectoryName(path);
			if (!Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			return fileName;
		}
		private string getFullFileName(string file)
		{
			string path = file.Replace("/", "\\");
			return Path.GetFullPath(path);
		}
		/// <summary>
		/// Writes the descriptor as "Package.Descriptor" in folder, the file that becomes the
		/// "/Package.Descriptor" part.
		/// </summary>
		private void SaveDescriptor(string folder, PackageDescriptor descriptor)
		{
			string descriptorFile = Path.Combine(folder, PACKAGE_DESCRIPTOR_URI.Replace("/", ""));
			if (File.Exists(descriptorFile))
			{
				File.Delete(descriptorFile);
			}
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(PackageDescriptor));
			using (XmlWriter xmlWriter = XmlWriter.Create(descriptorFile))
			{
				xmlSerializer.Serialize(xmlWriter, descriptor);
				xmlWriter.Close();
			}
		}
	}
}
