/*
 * Exercises the package services and the update workflow against files in fresh temporary folders.
 * Pack builds a two-file source tree, packs it with an optional descriptor and returns the package
 * path; the Windows app tests reuse it to make their packages. Wait turns the callback-style async
 * calls into blocking ones: it hands them a delegate that stores the event args and sets a reset
 * event, and fails after twenty seconds. Version comparison and the step workflow are checked
 * without touching the file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using NFeServices.UpdateServices;
using NFeServices.UpdateServices.UpdateWorkflowTypes;
using Xunit;

namespace NFeServices.Tests
{
    public class UpdateServicesTests
    {
        /// <summary>
        /// Writes "source/a.txt" and "source/sub/b.txt" under folder and packs them into
        /// "pacote.AppUpdate"; descriptor may be null, and then the package has no descriptor to
        /// read back. The current-directory assert makes any packer that changes directory without
        /// restoring it fail here.
        /// </summary>
        internal static string Pack(string folder, PackageDescriptor descriptor)
        {
            string source = Path.Combine(folder, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "primeiro");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "segundo");
            string package = Path.Combine(folder, "pacote.AppUpdate");
            string cwd = Environment.CurrentDirectory;
            new PackageServices().generatePackage(source, package, null, descriptor);
            Assert.Equal(cwd, Environment.CurrentDirectory);
            return package;
        }

        /// <summary>
        /// start receives the completion delegate and must pass it to the async call; the args of
        /// the callback are returned, and a timeout fails the assert instead of hanging the test
        /// run.
        /// </summary>
        private static PackageCreationExtractionEventArgs Wait(Action<PackageCreationExtractionDelegate> start)
        {
            PackageCreationExtractionEventArgs result = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // result is assigned before Set, so the value is in place once WaitOne returns,
                // even when the callback runs on another thread.
                start((s, e) => { result = e; done.Set(); });
                Assert.True(done.WaitOne(20000));
            }
            return result;
        }

        [Fact]
        public void GeneratePackage_PacksFolderWithDescriptorAndReadsItBack()
        {
            string folder = TestData.NewFolder();
            string package = Pack(folder, new PackageDescriptor { UpdateName = "Atualização", Summary = "resumo", AssemblyVersions = new AssemblyVersions { new AssemblyVersion { AssemblyID = "ConsoleVersion", Version = "V.1.0.0.0" } } });

            PackageDescriptor read = new PackageServices().getPackageDescriptor(package);
            Assert.Equal("Atualização", read.UpdateName);
            Assert.Equal("V.1.0.0.0", read.AssemblyVersions[0].Version);
            // FileList entries are relative, prefixed with "./" and use forward slashes, so the
            // nested file appears as "./sub/b.txt".
            Assert.Contains("./sub/b.txt", read.FileList);

            string copy = Path.Combine(folder, "descriptor.xml");
            // The raw descriptor file is written to disk, so the check only looks for the update
            // name in its text.
            new PackageServices().extractPackageDescriptorFile(package, copy);
            Assert.Contains("Atualização", File.ReadAllText(copy));
        }

        [Fact]
        public void GeneratePackageAsync_RaisesFilePackedAndCallback()
        {
            string folder = TestData.NewFolder();
            // Pack is reused just to create the source tree; its own package is ignored.
            string source = Path.GetDirectoryName(Pack(folder, null)) + "/source";
            // Restored in finally so a directory change by either run cannot leak into later
            // tests, even when an assert fails.
            string cwd = Environment.CurrentDirectory;
            PackageServices services = new PackageServices();
            List<string> packed = new List<string>();
            services.FilePacked += (s, e) => packed.Add(e.FileName);
            try
            {
                Assert.True(Wait(cb => services.generatePackageAsync(source, Path.Combine(folder, "async.AppUpdate"), cb)).Success);
                // A missing source folder is reported through the callback with Success false, not
                // thrown, and packs no file; so the two FilePacked events counted below come from
                // the first run's two files.
                Assert.False(Wait(cb => services.generatePackageAsync(Path.Combine(folder, "missing"), Path.Combine(folder, "x.AppUpdate"), cb)).Success);
            }
            finally { Environment.CurrentDirectory = cwd; }
            Assert.Equal(2, packed.Count);
            Assert.All(packed, f => Assert.True(File.Exists(f)));
        }

        [Fact]
        public void ExtractPackage_WritesEveryPartAndOneFile()
        {
            string folder = TestData.NewFolder();
            string package = Pack(folder, null);
            PackageServices services = new PackageServices();
            List<string> extracted = new List<string>();
            services.FileExtracted += (s, e) => extracted.Add(e.FileName);

            string target = Path.Combine(folder, "target");
            Assert.True(Wait(cb => services.extractPackageAsync(package, target, cb)).Success);
            Assert.Equal("segundo", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            // Counted before the second package is extracted, so it matches the two files of the
            // first package.
            Assert.Equal(2, extracted.Count);

            // part names escaped as .NET Framework's PackUriHelper writes them
            string escaped = Path.Combine(folder, "escaped.AppUpdate");
            using (Package written = Package.Open(escaped, FileMode.Create))
            using (Stream part = written.CreatePart(new Uri("/sub/c%20%C3%A7.txt", UriKind.Relative), "application/unknown").GetStream())
                part.WriteByte(65);
            // Extraction must unescape the part name, turning "%20" into a space and the UTF-8
            // pair "%C3%A7" into "ç".
            Assert.True(Wait(cb => services.extractPackageAsync(escaped, target, cb)).Success);
            Assert.True(File.Exists(Path.Combine(target, "sub", "c ç.txt")));

            // The "one" folder does not exist yet, so extractFileFromPackage has to create it.
            string single = Path.Combine(folder, "one", "a.txt");
            // The part name is given without a leading slash and is still found.
            Assert.True(Wait(cb => services.extractFileFromPackage(package, "a.txt", single, cb)).Success);
            Assert.Equal("primeiro", File.ReadAllText(single));
        }

        [Fact]
        public void ExtractFileFromPackage_MissingPartReachesCallbackAsFailure()
        {
            string folder = TestData.NewFolder();
            string package = Pack(folder, null);
            // A missing part reaches the callback as Success false with Error set, rather than as
            // an exception from the call.
            PackageCreationExtractionEventArgs result = Wait(cb => new PackageServices().extractFileFromPackage(package, "/nada.txt", Path.Combine(folder, "nada.txt"), cb));
            Assert.False(result.Success);
            Assert.NotNull(result.Error);
            // Pack was given a null descriptor, so reading one from this package throws.
            Assert.ThrowsAny<Exception>(() => new PackageServices().getPackageDescriptor(package));
        }

        [Fact]
        public void IsVersionNewer_ComparesFourPartVersions()
        {
            AssemblyVersion version = new AssemblyVersion { AssemblyID = "ConsoleVersion", Version = "V.1.2.0.0" };
            Assert.True(version.isVersionNewer("V.1.1.9.9"));
            Assert.False(version.isVersionNewer("1.2.0.0"));
            Assert.False(version.isVersionNewer("V.1.3.0.0"));
            Assert.True(new AssemblyVersion { Version = "1.2.3.10" }.isVersionNewer("1.2.3.4"));
            Assert.True(new AssemblyVersion { Version = "1.10.0.0" }.isVersionNewer("1.9.0.0"));
            Assert.False(new AssemblyVersion { Version = "1.2.3.4" }.isVersionNewer("1.2.3.10"));
            Assert.ThrowsAny<Exception>(() => version.isVersionNewer("1.2.0"));
        }

        [Fact]
        public void RunWorkFlow_RunsStepsInOrderThenFinishes()
        {
            UpdateWorkflow workflow = new UpdateWorkflow();
            // A workflow with no steps refuses to run.
            Assert.ThrowsAny<Exception>(() => workflow.RunWorkFlow());

            List<string> ran = new List<string>();
            workflow.AddStep("primeiro", (finished, p) => { ran.Add("primeiro"); finished(null); });
            workflow.AddStep("segundo", (finished, p) => { ran.Add("segundo"); finished(null); }, true);
            // This step finishes from a pool thread 50 ms later, yet "fim" must already be in the
            // list when RunWorkFlow returns, so the assert requires RunWorkFlow to wait for the
            // last step and for WorkflowFinished.
            workflow.AddStep("terceiro", (finished, p) => { ran.Add("terceiro"); ThreadPool.QueueUserWorkItem(s => { Thread.Sleep(50); finished(null); }); }, true);
            workflow.WorkflowFinished += (s, e) => ran.Add("fim");
            workflow.RunWorkFlow();
            Assert.Equal(new[] { "primeiro", "segundo", "terceiro", "fim" }, ran);
        }
    }
}
