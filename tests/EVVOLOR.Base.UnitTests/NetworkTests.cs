/*
 * Tests the DNS, TCP and UDP checks. xUnit makes a new instance per test, so the context, argument
 * and progress list start fresh each time. Run first asserts that the parameters pass CheckParams,
 * then subscribes to progress. It starts the master, waits for the master's socket and runs the
 * slave. Other helpers play one side by hand with plain sockets, which lets a test end a
 * connection partway through a packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;
using Xunit;

namespace EVVOLOR.Base.UnitTests
{
    /// <summary>
    /// Runs both halves of the network checks on loopback, as the product does: DoMaster, then
    /// DoSlave with the same argument. The master is 127.0.0.1 and the slave 127.0.0.2; each test
    /// has a port of its own.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// Peer fills its Slaves list, which the DNS check reads.
        /// </summary>
        private readonly EVVOLORContext _context = new EVVOLORContext();
        /// <summary>
        /// Neither IPv6 address is set, which the IPv6 case below relies on.
        /// </summary>
        private readonly TestArgument _arg = new TestArgument
        {
            MasterIP = IPAddress.Parse("127.0.0.1"),
            SlaveIP = IPAddress.Parse("127.0.0.2"),
            CustomParam = "Client"
        };
        /// <summary>
        /// Collects the progress of every Run within one test, in order.
        /// </summary>
        private readonly List<int> _progress = new List<int>();

        private TestResult Run(string execute, params string[] nameValues)
        {
            using (var test = Checks.Find(execute, nameValues))
            {
                Assert.Empty(test.CheckParams(test.Parameters));
                test.OnChangeProgressPercent += (sender, e) => _progress.Add(e.ProgressPercent);
                test.DoMaster(_context, _arg);
                // The wait happens only when IPV6 is false; otherwise port is null and nothing
                // waits. The DNS runs give no Port and no wait.
                WaitForMaster(test.Parameters.GetBool("IPV6") == false ? test.Parameters.GetInt("Port") : null);
                return test.DoSlave(_arg);
            }
        }

        /// <summary>
        /// In the product the slave gets its command over the network after the master has set
        /// up. Here the test waits, up to 5 s, for the master's socket on the port.
        /// </summary>
        private void WaitForMaster(int? port)
        {
            WaitUntil(() => port == null || Listening(port.Value));
        }

        /// <summary>
        /// Waits up to 5 s for the condition.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            // Fifty tries of 100 ms give at most 5 s. A timeout returns quietly, so a master that
            // never listens shows up as a failed DoSlave.
            for (var i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        private bool Listening(int port)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // The endpoint must match the master address and port exactly, so a socket bound to
            // any address would not count.
            return properties.GetActiveTcpListeners().Concat(properties.GetActiveUdpListeners()).Contains(new IPEndPoint(_arg.MasterIP, port));
        }

        private static byte[] Read(NetworkStream stream, int length)
        {
            var data = new byte[length];
            // Read may return fewer bytes than asked, so the loop continues until length bytes
            // have arrived.
            for (var read = 0; read < length;)
            {
                read += stream.Read(data, read, length - read);
            }
            return data;
        }

        /// <summary>
        /// Starts the TCP master and connects to it from a plain socket on the slave's address.
        /// </summary>
        private TcpClient ConnectToMaster(BaseTest test, int port)
        {
            test.DoMaster(_context, _arg);
            WaitForMaster(port);
            // Port 0 takes any free port, but the local address is the slave's, so the master sees
            // the slave's address.
            var slave = new TcpClient(new IPEndPoint(_arg.SlaveIP, 0));
            slave.Connect(_arg.MasterIP, port);
            return slave;
        }

        private void Peer(string role, string hostname, string address)
        {
            _context.Slaves.Add(new ConnectionInfo
            {
                ProductRole = new ProductRole { Name = role },
                Hostname = hostname,
                IPAddress = IPAddress.Parse(address)
            });
        }

        [Fact]
        public void DnsResolutionChecksThePeersOfOtherRoles()
        {
            Peer("Client", "unresolvable.invalid", "127.0.0.1");
            var result = Run("DnsResolution", "IPV4", "true", "IPV6", "false");
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            // Only a Client peer exists, and its name does not resolve. The run fails with the
            // IPv4-not-found message as its only entry.
            Assert.Equal(Resources.TestParamsResult_DNSResolution_IPv4NotFound, Assert.Single(result.ParamsResult).Value);

            Peer("Server", "localhost", "127.0.0.1");
            Peer("Database", "localhost", "127.0.0.1");
            Assert.Equal(TestStatusEnum.Successfull, Run("DnsResolution", "IPV4", "true", "IPV6", "false").TestStatus);
            // The first run reported no progress. The second reported 50 and then 100, one step
            // for each of the two peers just added.
            Assert.Equal(new[] { 50, 100 }, _progress);

            Peer("Web", "localhost", "127.0.0.9");
            result = Run("DnsResolution", "IPV4", "true", "IPV6", "false");
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            Assert.Equal(Resources.TestParamsResult_DNSResolution, Assert.Single(result.ParamsResult).Value);
        }

        [Fact]
        public void DnsResolutionParams()
        {
            Assert.Equal(new[]
                {
                    string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "IPV4", "DnsResolution"),
                    string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "IPV6", "DnsResolution")
                },
                Checks.Errors("DnsResolution", "IPV4", "yes"));
        }

        [Theory]
        [InlineData("TCPCommunication", 47311)]
        [InlineData("UDPCommunication", 47312)]
        public void RoundTripsEachLoop(string execute, int port)
        {
            var result = Run(execute, "Port", port.ToString(), "IPV6", "false", "MaxTime", "5000", "Loops", "3", "PacketSize", "256");

            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            // Three loops report progress as whole percents of 3: 1/3 gives 33, 2/3 gives 66, 3/3
            // gives 100.
            Assert.Equal(new[] { 33, 66, 100 }, _progress);
        }

        [Theory]
        [InlineData("TCPCommunication", 47321)]
        [InlineData("UDPCommunication", 47322)]
        public void MasterDefaultsLoopsToOne(string execute, int port)
        {
            var result = Run(execute, "Port", port.ToString(), "IPV6", "false", "MaxTime", "5000", "PacketSize", "64");

            Assert.Equal(TestStatusEnum.Successfull, result.TestStatus);
            // Without Loops the check runs once, so progress is a single 100.
            Assert.Equal(new[] { 100 }, _progress);
        }

        [Theory]
        [InlineData("TCPCommunication", 47331)]
        [InlineData("UDPCommunication", 47332)]
        public void FailsWithoutAnAddressOrAFreeEndpoint(string execute, int port)
        {
            var result = Run(execute, "Port", port.ToString(), "IPV6", "true", "MaxTime", "100", "PacketSize", "64");
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            // With IPV6 true and no IPv6 addresses in the argument, the check fails at once with
            // the IPv6 message.
            Assert.Equal(Resources.TestParamsResult_IPv6IsNotSupported, Assert.Single(result.ParamsResult).Value);

            var slave = new IPEndPoint(_arg.SlaveIP, port);
            var tcp = new TcpListener(slave);
            tcp.Start();
            using (new UdpClient(slave))
            {
                result = Run(execute, "Port", port.ToString(), "IPV6", "false", "MaxTime", "100", "PacketSize", "64");
            }
            tcp.Stop();
            Assert.Equal(TestStatusEnum.Failed, result.TestStatus);
            Assert.Equal("Endpoint \"127.0.0.2:" + port + "\" is not available.", Assert.Single(result.ParamsResult).Value);
        }

        [Fact]
        public async Task TcpEndsWhenThePeerClosesMidPacket()
        {
            // The slave sends 32 of the 64 bytes and closes. The master must then stop listening
            // within the 5 s wait.
            using (var test = Checks.Find("TCPCommunication", "Port", "47351", "IPV6", "false", "MaxTime", "5000", "PacketSize", "64"))
            {
                using (var slave = ConnectToMaster(test, 47351))
                {
                    slave.GetStream().Write(new byte[32], 0, 32);
                }
                WaitUntil(() => !Listening(47351));
                Assert.False(Listening(47351));
            }

            var master = new TcpListener(_arg.MasterIP, 47352);
            master.Start();
            var echo = Task.Run(() =>
            {
                using (var client = master.AcceptTcpClient())
                {
                    client.GetStream().Write(Read(client.GetStream(), 64), 0, 32);
                }
            });
            using (var test = Checks.Find("TCPCommunication", "Port", "47352", "IPV6", "false", "MaxTime", "5000", "PacketSize", "64"))
            {
                var slave = Task.Run(() => test.DoSlave(_arg));
                // The 10 s race makes a slave that hangs fail the test instead of blocking it.
                Assert.Same(slave, await Task.WhenAny(slave, Task.Delay(10000)));
                Assert.Equal(TestStatusEnum.Failed, (await slave).TestStatus);
            }
            await echo;
            master.Stop();
        }

        [Theory]
        [InlineData("TCPCommunication")]
        [InlineData("UDPCommunication")]
        public void CommunicationParams(string execute)
        {
            Assert.Equal(new[] { string.Format(Resources.Error_CommandParameterDoesntContainValidValues, "Port", execute) },
                Checks.Errors(execute, "IPV6", "false", "MaxTime", "5000", "PacketSize", "64"));
            // Without Port, the Port value is reported as invalid. Giving both IPV4 and IPV6 is
            // rejected with "IPV4 or IPV6", even when every other parameter is present.
            Assert.Equal(new[] { string.Format(Resources.Error_CommandWrongParams, execute, "IPV4 or IPV6") },
                Checks.Errors(execute, "Port", "1", "IPV4", "true", "IPV6", "false", "MaxTime", "1", "Loops", "1", "MaxDrops", "0", "PacketSize", "1"));
        }
    }
}
