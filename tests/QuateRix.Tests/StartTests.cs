/*
 * Checks Embedded_Files.Initialize on a new temporary folder. The leftover x.new and y.old files
 * are removed, and Newtonsoft.Json.dll is written out with the expected assembly name. The private
 * OnAssemblyResolve handler, reached by reflection, returns the same assembly object for a
 * repeated request.
 */
using System;
using System.IO;
using QuateRix.Library;
using Xunit;

namespace QuateRix.Tests
{
    public class StartTests
    {
        [Fact]
        public void Initialize_writes_the_embedded_library_and_removes_update_leftovers()
        {
            string folder = Path.Combine(Path.GetTempPath(), "quaterix-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "x.new"), "half");
            File.WriteAllText(Path.Combine(folder, "y.old"), "old");

            Embedded_Files.Initialize(folder);

            Assert.False(File.Exists(Path.Combine(folder, "x.new")));
            Assert.False(File.Exists(Path.Combine(folder, "y.old")));
            // The written dll's assembly name must equal that of the referenced library.
            Assert.Equal(typeof(Newtonsoft.Json.JsonConvert).Assembly.GetName().Name,
                System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(folder, "Newtonsoft.Json.dll")).Name);

            // The runtime may ask for the same library again, for example from another
            // referencing assembly; the answer is the same copy each time.
            System.Reflection.MethodInfo resolve = typeof(Embedded_Files).GetMethod("OnAssemblyResolve", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // A null sender and a full name with a version part, in the form the runtime passes
            // them.
            object[] request = { null, new ResolveEventArgs("HtmlAgilityPack, Version=1.11.72.0") };
            object first = resolve.Invoke(null, request);
            Assert.NotNull(first);
            // Assert.Same checks reference identity, so loading the library a second time would
            // fail here.
            Assert.Same(first, resolve.Invoke(null, request));
        }
    }
}
