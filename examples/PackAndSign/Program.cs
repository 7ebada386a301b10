/*
 * Command-line example of PackageServices and NFeUtils; the first argument picks the action and
 * the argument count must match exactly, otherwise usage is printed. Exit code 0 means done, 1 a
 * certificate file not found, 2 wrong arguments.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using NFeServices.Application;
using NFeServices.UpdateServices;

namespace PackAndSign
{
    /// <summary>
    /// pack: packs a folder into an .AppUpdate package with a descriptor, reads the descriptor back and
    /// extracts the package; sign: signs every searchTag element of an XML file with a PFX certificate.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "pack")
            {
                // Full paths, so relative arguments are resolved against the current folder once.
                string folder = Path.GetFullPath(args[1]), package = Path.GetFullPath(args[2]), target = Path.GetFullPath(args[3]);
                PackageServices services = new PackageServices();
                services.FilePacked += (s, e) => Console.WriteLine("packed    " + e.FileName);
                services.FileExtracted += (s, e) => Console.WriteLine("extracted " + e.FileName);
                // Each run gets a fresh random UpdateID; the package name is the folder's own
                // name.
                services.generatePackage(folder, package, null, new PackageDescriptor { UpdateID = Guid.NewGuid(), UpdateName = Path.GetFileName(folder), Summary = "example package" });
                // The descriptor is read back from the written package file, and its FileList
                // count is printed.
                PackageDescriptor descriptor = services.getPackageDescriptor(package);
                Console.WriteLine("package {0}: {1}, {2} files", package, descriptor.UpdateName, descriptor.FileList.Count);
                services.extractPackage(package, target, null);
                return 0;
            }
            // Argument order: document, certificate file, password, searchTag, identTag, output
            // file.
            if (args.Length == 7 && args[0] == "sign")
            {
                X509Certificate2 cert = NFeUtils.loadCertificateFromFile(args[2], args[3]);
                if (cert == null)
                {
                    Console.Error.WriteLine("certificate not found: " + args[2]);
                    return 1;
                }
                // signDocumentBatch looks the certificate up by serial number, so it is registered
                // under that key first.
                NFeUtils.addCertificateToInternalStore(cert.SerialNumber, cert);
                string signed;
                NFeUtils.signDocumentBatch(File.ReadAllText(args[1]), out signed, cert.SerialNumber, args[4], args[5]);
                File.WriteAllText(args[6], signed);
                Console.WriteLine("signed {0} with {1} into {2}", args[1], cert.Subject, args[6]);
                return 0;
            }
            Console.Error.WriteLine("usage: PackAndSign.exe pack <folder> <package.AppUpdate> <extract-folder>");
            Console.Error.WriteLine("       PackAndSign.exe sign <document.xml> <certificate.pfx> <password> <searchTag> <identTag> <signed.xml>");
            return 2;
        }
    }
}
