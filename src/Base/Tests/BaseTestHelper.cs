/*
 * Turns a command's Execute name into a test instance. A built-in name, compared in lower case,
 * creates its test with the command's parameters. Any other name is looked up among BaseTest types
 * in the DLLs of a Plugins folder beside this assembly. ProductConfiguration.Validate calls
 * FindTest for each command that has an Execute value, disposes the result, and reports an unknown
 * command when null comes back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using EVVOLOR.Tests.List;
using EVVOLOR.Base.Tests.List;

namespace EVVOLOR.Base.Tests
{
    public static class BaseTestHelper
    {
        /// <summary>
        /// Finds the test by the name
        /// </summary>
        /// <param name="command">Conventional name of the test</param>
        /// <returns></returns>
        public static BaseTest FindTest(ProductCommand command)
        {
            // Lowercasing makes the match case-insensitive, e.g. TcpCommunication and
            // TCPCOMMUNICATION both create TCPCommunication.
            switch (command?.Execute?.ToLower())
            {
                case "fileexist":
                    return new FileExistTest(command.Parameters);
                case "netversion":
                    return new FrameworkVersionTest(command.Parameters);
                case "windowsperformanceindex":
                    return new WindowsPerformanceIndexTest(command.Parameters);
                case "checkhdd":
                    return new HddTest(command.Parameters);
                case "checkmemory":
                    return new CheckMemoryTest(command.Parameters);
                case "osversion":
                    return new OSVersionTest(command.Parameters);
                case "checkcomputerid":
                    return new CheckComputerBios(command.Parameters);
                case "checkregistry":
                    return new CheckRegistryTest(command.Parameters);
                case "dnsresolution":
                    return new DnsResolutionTest(command.Parameters);
                case "tcpcommunication":
                    return new TCPCommunication(command.Parameters);
                case "udpcommunication":
                    return new UDPCommunication(command.Parameters);
                default:
                    // Unlisted names go to the plugin search already lowercased, so a plugin's
                    // TestType matches in any case.
                    return FindPlugin(command.Execute?.ToLower(), command.Parameters);

            }
        }

        /// <summary>
        /// Finds and outputs the plugin
        /// </summary>
        /// <param name="testType">Name of the test</param>
        /// <param name="parameters">Parameter collection</param>
        /// <returns>New instance of the plugin</returns>
        private static BaseTest FindPlugin(string testType, TestParameterCollection parameters)
        {
            // CodeBase is a file URI. Its path is unescaped so encoded characters such as spaces
            // become real ones before the directory is taken.
            var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            //hack to remove witting white space
            var executingPath =
                Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));

            // When this assembly already sits in a folder named Plugins, that folder is searched;
            // otherwise its Plugins subfolder is.
            if (!executingPath.EndsWith(@"\Plugins"))
            {
                executingPath += @"\Plugins\";
            }

            // A missing folder means no plugin can match, so null is returned, the same as for an
            // unknown name.
            if (!Directory.Exists(executingPath))
            {
                return null;
            }

            // Files whose names end in EVVOLOR.Base.dll are skipped so the base library is not
            // scanned as a plugin.
            foreach (var plugin in Directory.GetFiles(executingPath, "*.dll").Where(d => !d.EndsWith("EVVOLOR.Base.dll")))
            {
                try
                {
                    // A failure while loading, listing types or constructing an instance abandons
                    // the rest of that DLL, and the search moves on to the next file.
                    var types = Assembly.LoadFrom(plugin).GetTypes();
                    foreach (var type in types)
                    {
                        // Only concrete BaseTest types are tried. The constructor with the most
                        // parameters decides: if it takes none, the parameterless one is used;
                        // otherwise the parameter collection is passed as the single argument.
                        if (!type.IsInterface && !type.IsAbstract && typeof (BaseTest).IsAssignableFrom(type))
                        {
                            //create the instance
                            var instance =
                                type.GetConstructors()
                                    .OrderByDescending(cc => cc.GetParameters().Length)
                                    .First()
                                    .GetParameters()
                                    .Length == 0
                                    ? Activator.CreateInstance(type)
                                    : Activator.CreateInstance(type, parameters);

                            // Every candidate is created just to read its TestType, and the first
                            // match across files and types is returned, e.g. Execute "MyCheck"
                            // matches a plugin whose TestType is "MYCHECK".
                            if (((BaseTest)instance).TestType?.ToLower() == testType)
                            {
                                return (BaseTest) instance;
                            }
                        }
                    }
                }
                //eat the exception and do not log
                catch (Exception)
                {
                }
            }
            // Null here tells the caller that the command is unknown.
            return null;
        }
    }
}
