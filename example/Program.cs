/*
 * Reads a product configuration from the XML file named by the first argument and validates it. It
 * then runs every command of every role on this one machine, with the master half first and then
 * the slave half. Validation errors are printed and end the run with exit code 1 before any check
 * starts. The context gets one loopback slave per role. Each role gets its own TestArgument, which
 * every one of its commands shares. Progress, log lines, the overall status and each parameter's
 * result go to the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using EVVOLOR.Base;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Tests;

namespace Example
{
    /// <summary>
    /// Runs the checks of a product configuration on this machine, which plays the master and
    /// every slave: Example.exe product.xml
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            ProductConfiguration product;
            // With no argument, args[0] throws before anything runs. The stream is closed as soon
            // as the XML is deserialized.
            using (var file = File.OpenRead(args[0]))
            {
                product = (ProductConfiguration)new XmlSerializer(typeof(ProductConfiguration)).Deserialize(file);
            }

            var errors = product.Validate();
            // Any validation error stops the program here, so no check runs on a configuration
            // that Validate rejects.
            if (errors.Any())
            {
                errors.ForEach(Console.WriteLine);
                return 1;
            }

            // One slave a role, all of them this machine.
            var context = new EVVOLORContext { ProductName = product.Name, ProductVersion = product.Version };
            // Roles and slaves are added in the same order, so the n-th slave carries the n-th
            // role.
            foreach (var role in product.Roles)
            {
                context.ProductRoles.Add(role);
                context.Slaves.Add(new ConnectionInfo
                {
                    Hostname = "localhost",
                    IPAddress = IPAddress.Loopback,
                    IPAddressV6 = IPAddress.IPv6Loopback,
                    ProductRole = role
                });
            }

            foreach (var role in product.Roles)
            {
                var arg = new TestArgument
                {
                    MasterIP = IPAddress.Parse("127.0.0.1"),
                    SlaveIP = IPAddress.Parse("127.0.0.2"),
                    MasterIPv6 = IPAddress.IPv6Loopback,
                    SlaveIPv6 = IPAddress.IPv6Loopback,
                    CustomParam = role.Name
                };
                foreach (var command in role.Commands)
                {
                    Console.WriteLine("{0}: {1}", role.Name, command.Execute);
                    try
                    {
                        // Validate already reports commands that name no check. Disposing ends the
                        // check's resources before the next command starts.
                        using (var test = BaseTestHelper.FindTest(command))
                        {
                            test.OnChangeProgressPercent += (sender, e) => Console.WriteLine("  {0}%", e.ProgressPercent);
                            test.OnAddLog += (sender, e) => Console.WriteLine("  {0}", e.Message);
                            // DoMaster comes before DoSlave with the same argument, the order the
                            // network tests also keep.
                            test.DoMaster(context, arg);
                            var result = test.DoSlave(arg);
                            Console.WriteLine("  {0}", result.TestStatus);
                            foreach (var param in result.ParamsResult)
                            {
                                Console.WriteLine("    {0}: {1} {2}", param.Name, param.TestStatus, param.Value);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failing command prints its message, and the loop goes on with the next
                        // command.
                        Console.WriteLine("  {0}", exception.Message);
                    }
                }
            }
            // Exit code 0 means only that validation passed; failed checks do not change it.
            return 0;
        }
    }
}
