/*
 * Tests how FindTest maps a command's Execute name to a check. The name is matched without regard
 * to case and may differ from the class name. A check can also come from an assembly in a Plugins
 * folder beside the base assembly, which the second test compiles at run time and deletes
 * afterwards. An unknown name gives null.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using EVVOLOR.Base.Tests;
using EVVOLOR.Base.Tests.List;
using EVVOLOR.Tests.List;
using Microsoft.CSharp;
using Xunit;

namespace EVVOLOR.Base.UnitTests
{
    public class FindTestTests
    {
        [Theory]
        [InlineData("FileExist", typeof(FileExistTest))]
        [InlineData("netversion", typeof(FrameworkVersionTest))]
        [InlineData("WINDOWSPERFORMANCEINDEX", typeof(WindowsPerformanceIndexTest))]
        [InlineData("CheckHDD", typeof(HddTest))]
        [InlineData("CheckMemory", typeof(CheckMemoryTest))]
        [InlineData("OSVersion", typeof(OSVersionTest))]
        [InlineData("CheckComputerID", typeof(CheckComputerBios))]
        [InlineData("CheckRegistry", typeof(CheckRegistryTest))]
        [InlineData("DnsResolution", typeof(DnsResolutionTest))]
        [InlineData("TcpCommunication", typeof(TCPCommunication))]
        [InlineData("UDPCommunication", typeof(UDPCommunication))]
        public void GivesEachBuiltInCheck(string execute, Type type)
        {
            using (var test = Checks.Find(execute))
            {
                Assert.IsType(type, test);
                // Each check's TestType matches the Execute name, ignoring case.
                Assert.Equal(execute.ToLower(), test.TestType.ToLower());
            }
        }

        [Fact]
        public void FindsAnAddOnInThePluginsFolder()
        {
            // The folder is found from the base assembly's CodeBase, turned into a local path.
            var plugins = Path.Combine(Path.GetDirectoryName(new Uri(typeof(BaseTest).Assembly.CodeBase).LocalPath), "Plugins");
            Directory.CreateDirectory(plugins);
            try
            {
                var options = new CompilerParameters(new[] { typeof(BaseTest).Assembly.Location }, Path.Combine(plugins, "AddOn.dll"));
                // The add-on derives from BaseTest and takes a TestParameterCollection in its
                // constructor. The later assertions on Parameters show that FindTest passes the
                // command's parameters through it.
                var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                    "public class AddOn : EVVOLOR.Base.Tests.BaseTest {" +
                    " public AddOn(EVVOLOR.Base.Tests.TestParameterCollection p) : base(p) { }" +
                    " public override string TestType { get { return \"AddOn\"; } }" +
                    " public override EVVOLOR.Base.Tests.TestResult DoSlave(EVVOLOR.Base.TestArgument a) { return null; } }");
                Assert.False(compiled.Errors.HasErrors);

                // The lowercase "addon" still finds the class whose TestType is "AddOn".
                using (var test = Checks.Find("addon", "Name", "Value"))
                {
                    Assert.Equal("AddOn", test.GetType().Name);
                    Assert.Equal("Value", test.Parameters.GetString("Name"));
                }
                // A name that matches neither a built-in check nor an add-on gives null rather
                // than an exception.
                Assert.Null(Checks.Find("Nope"));
            }
            finally
            {
                // Deleting the folder and the DLL in finally keeps the add-on away from other
                // tests, even when an assertion failed.
                Directory.Delete(plugins, true);
            }
        }
    }
}
