/*
 * Measures TCP round trips between a master and a slave machine. The master listens on its address
 * and port, accepts one client asynchronously, and echoes what it receives once per loop. The
 * slave binds its own address on the same port and connects to the master. Each loop it sends
 * PacketSize bytes of value 32, reads the echo back, counts drops and records the slowest round
 * trip. Both sides must use the same Port, IPV6, PacketSize and Loops, and the master must be
 * listening before the slave connects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using EVVOLOR.Base.Extensions;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Core;

namespace EVVOLOR.Base.Tests.List
{
    [Serializable]
    public sealed class TCPCommunication : BaseTest
    {
        /// <summary>
        /// The parameter names this test accepts; CheckParams passes them to ChecksDuplicates and
        /// ChecksAllowedParameters.
        /// </summary>
        private readonly List<string> _allowedParameters;
        private const string PortParameter = "Port";
        private const string IpV4Parameter = "IPV4";
        private const string IpV6Parameter = "IPV6";
        private const string MaxTimeParameter = "MaxTime";
        private const string LoopsParameter = "Loops";
        private const string MaxDropsParameter = "MaxDrops";
        private const string PacketSizeParameter = "PacketSize";

        /// <summary>
        /// Set by DoMaster so that Dispose can stop the listener too; it is left out of
        /// serialization.
        /// </summary>
        [NonSerialized] private TcpListener _tcpListener;

        public override int Timeout
        {
            // A fixed value that does not depend on MaxTime or Loops.
            get { return 100000; }
        }

        public TCPCommunication(TestParameterCollection parameters)
            : base(parameters)
        {
            _allowedParameters = new List<string>
            {
                PortParameter,
                IpV4Parameter,
                IpV6Parameter,
                MaxTimeParameter,
                LoopsParameter,
                MaxDropsParameter,
                PacketSizeParameter
            };
        }

        public override string TestType
        {
            get { return "TCPCommunication"; }
        }

        public override void DoMaster(EVVOLORContext context, TestArgument arg)
        {
            var port = Parameters.GetInt(PortParameter);
            var ipv6 = Parameters.GetBool(IpV6Parameter);

            try
            {
                // Throws when IPV6 is missing or not a valid bool, or when the listener cannot
                // start; the catch stops the listener and passes the exception on.
                var ipAddress = !(ipv6.Value) ? arg?.MasterIP : arg?.MasterIPv6;

                // With no address for the chosen family the master returns without listening, so
                // no accept callback will run.
                if (ipAddress == null)
                {
                    return;
                }

                var ipEndPoint = new IPEndPoint(ipAddress, port.Value);

                // The listener is kept in the field and also passed as the async state, so both
                // Dispose and the accept callback can stop it.
                _tcpListener = new TcpListener(ipEndPoint);
                _tcpListener.Start();
                //begin accept client
                _tcpListener.BeginAcceptTcpClient(DoAcceptTcpClientCallback, _tcpListener);
            }
            catch
            {
                // Stops a listener created before the failure so the port is released before the
                // exception is rethrown.
                _tcpListener?.Stop();
                throw;
            }
        }

        /// <summary>
        /// Completion callback for BeginAcceptTcpClient. It serves only this one client, because no
        /// new accept is begun, and its finally stops the listener.
        /// </summary>
        public void DoAcceptTcpClientCallback(IAsyncResult ar)
        {
            if (ar == null)
            {
                return;
            }
            // The listener is taken from the async state rather than from the field.
            var listener = (TcpListener)ar.AsyncState;
            TcpClient client = null;
            try
            {
                client = listener.EndAcceptTcpClient(ar);

                var loops = Parameters.GetInt(LoopsParameter) ?? 1;
                // PacketSize has no default: if it is missing, size.Value throws and the catch
                // logs the error.
                var size = Parameters.GetInt(PacketSizeParameter);

                var stream = client.GetStream();

                // Echoes each received packet back, one round per loop; Loops defaults to 1, as on
                // the slave.
                for (var i = 0; i < loops; i++)
                {
                    while (!(stream.CanRead)) ;

                    // Reads in PacketSize chunks until at least PacketSize bytes have arrived and
                    // nothing more is waiting, e.g. PacketSize 1000 read as 600 then 400 stops
                    // after 1000 bytes when DataAvailable is false.
                    var buffer = new byte[size.Value];

                    using (var ms = new MemoryStream())
                    {
                        var tmpLength = 0;
                        do
                        {
                            var l = stream.Read(buffer, 0, buffer.Length);
                            // Zero bytes read means that the slave has closed the connection.
                            if (l == 0)
                                throw new EndOfStreamException();
                            tmpLength += l;
                            ms.Write(buffer, 0, l);
                        } while ((stream.DataAvailable) || (tmpLength < size.Value));

                        // Echoes everything gathered, which can be more than PacketSize if extra
                        // data was already waiting.
                        buffer = ms.ToArray();
                        stream.Write(buffer, 0, buffer.Length);
                    }
                }

                // Spins until the IsConnected extension reports that the socket has closed, so the
                // slave can finish reading the last echo first.
                do
                {
                } while (client.Client.IsConnected());
                //HACK, give the thred do send the last package
                client.Close();
            }
            catch (Exception exception)
            {
                // Errors, including the EndOfStreamException raised when the slave closes, are
                // only logged; the finally still closes the client and stops the listener.
                AddLog(exception.Message);
            }
            finally
            {
                client?.Close();
                listener?.Stop();
            }
        }

        /// <summary>
        /// Builds the payload that the slave sends and that CheckTestData expects back: length
        /// bytes, each set to 32.
        /// </summary>
        private byte[] GenerateTestData(int length)
        {
            var buffer = new byte[length];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = 32;
            return buffer;
        }

        private bool CheckTestData(byte[] arr)
        {
            // Also returns true for an empty array, so DoSlave's length check is what catches an
            // empty echo.
            return arr.All(el => el == 32);
        }

        /// <summary>
        /// The slave side. Each loop is timed from the write until the whole echo has been read.
        /// The test passes when drops stay within MaxDrops, where MaxDrops is set, and when the
        /// slowest loop took at most MaxTime milliseconds.
        /// </summary>
        public override TestResult DoSlave(TestArgument arg)
        {
            var res = new TestResult();

            var port = Parameters.GetInt(PortParameter);
            var time = Parameters.GetInt(MaxTimeParameter);
            var size = Parameters.GetInt(PacketSizeParameter);
            // PacketSize must be a valid integer here, since .Value is read outside the try;
            // CheckParams reports it otherwise.
            var buffer = GenerateTestData(size.Value);
            var loops = Parameters.GetInt(LoopsParameter) ?? 1;
            var ipv6 = Parameters.GetBool(IpV6Parameter);
            // The slowest round trip in milliseconds over all loops, compared with MaxTime at the
            // end.
            var slaveMaxTimeMs = 0;
            var dataDropsCount = 0;

            // Fails at once, without connecting, when the chosen family has no master address.
            if (ipv6.Value && (arg?.MasterIPv6 == null))
            {
                var par = new TestParamsResult(IpV6Parameter)
                {
                    TestStatus = TestStatusEnum.Failed,
                    Value = Resources.TestParamsResult_IPv6IsNotSupported
                };
                res.TestStatus = TestStatusEnum.Failed;
                res.ParamsResult.Add(par);
                res.EndDate = DateTime.Now;
                return res;
            }

            if (!(ipv6.Value) && (arg?.MasterIP == null))
            {
                var par = new TestParamsResult(IpV4Parameter)
                {
                    TestStatus = TestStatusEnum.Failed,
                    Value = Resources.TestParamsResult_IPv4IsNotSupported
                };
                res.TestStatus = TestStatusEnum.Failed;
                res.ParamsResult.Add(par);
                res.EndDate = DateTime.Now;
                return res;
            }

            TcpClient client = null;
            try
            {
                // Binds locally to the slave address, on the same port the master listens on.
                var endpoint = new IPEndPoint(!(ipv6.Value) ? arg?.SlaveIP : arg?.SlaveIPv6, port.Value);

                // A listener already on exactly this endpoint means the local port is taken, so
                // the test fails without connecting.
                if (!IsPortAvailable(endpoint))
                {
                    res.TestStatus = TestStatusEnum.Failed;
                    var par = new TestParamsResult(ipv6.Value ? IpV6Parameter : IpV4Parameter)
                    {
                        TestStatus = TestStatusEnum.Failed,
                        Value = string.Format(Resources.Error_EndpointNotAvailable, endpoint)
                    };
                    res.ParamsResult.Add(par);
                    res.EndDate = DateTime.Now;
                    return res;
                }

                // Both timeouts are MaxTime plus 3000 ms, e.g. MaxTime 500 gives 3500 ms before a
                // blocked read or write throws into the catch.
                client = new TcpClient(endpoint)
                {
                    SendTimeout = time.Value + 3000,
                    ReceiveTimeout = time.Value + 3000
                };

                // Connects to the master address of the same family; DoMaster on the master must
                // already be listening.
                client.Connect((ipv6.Value) ? arg.MasterIPv6 : arg.MasterIP, port.Value);

                var stream = client.GetStream();

                for (var i = 0; i < loops; i++)
                {
                    // The loop time covers both writing the packet and reading its whole echo.
                    var beginTime = DateTime.Now;
                    stream.Write(buffer, 0, buffer.Length);

                    while (!(stream.CanRead)) ;

                    using (var ms = new MemoryStream())
                    {
                        var tmpLength = 0;
                        do
                        {
                            var l = stream.Read(buffer, 0, buffer.Length);
                            // Zero bytes read means that the master has closed the connection.
                            if (l == 0)
                                throw new EndOfStreamException();
                            tmpLength += l;
                            ms.Write(buffer, 0, l);

                        } while ((stream.DataAvailable) || (tmpLength < size.Value));
                        var loopTime = (int)(DateTime.Now - beginTime).TotalMilliseconds;
                        if (loopTime > slaveMaxTimeMs)
                            slaveMaxTimeMs = loopTime;

                        buffer = ms.ToArray().Where(b => b != 64).ToArray(); //remove the end of data
                    }
                    //check the received data
                    if ((buffer.Length != size.Value) || (!CheckTestData(buffer)))
                    {
                        // A short, long or altered echo counts as one drop, and the payload is
                        // rebuilt so the next loop sends clean data. Otherwise the echoed bytes,
                        // which equal the payload, are sent again.
                        dataDropsCount++;
                        buffer = GenerateTestData(size.Value);
                    }

                    // Progress after each loop with integer division, e.g. Loops 4 gives 25, 50,
                    // 75 and 100.
                    ChangeProgressPercent(((i + 1) * 100) / loops);
                    Thread.Sleep(50);
                }

                client.Close();

                // Drops decide the status only when MaxDrops is set and at least one drop
                // happened: with MaxDrops 2, three drops fail and two pass. Without MaxDrops the
                // drops are only reported.
                var maxDrops = Parameters.GetInt(MaxDropsParameter);
                if (maxDrops != null && dataDropsCount > 0)
                {
                    res.TestStatus = (dataDropsCount <= maxDrops) ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                }

                if (res.TestStatus != TestStatusEnum.Failed)
                {
                    // A result that has not failed then passes only if the slowest loop took at
                    // most MaxTime, e.g. a slowest loop of 480 ms passes with MaxTime 500.
                    res.TestStatus = (slaveMaxTimeMs <= time) ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                }

                // By now the status is Failed or Successfull, so exactly one summary entry is
                // added, named IPV6 or IPV4 after the family used.
                if (res.TestStatus == TestStatusEnum.Failed)
                {
                    var par = new TestParamsResult(ipv6.Value ? IpV6Parameter : IpV4Parameter)
                    {
                        TestStatus = TestStatusEnum.Failed,
                        Value =
                            string.Format(Resources.TestParamsResult_TCPCommunication_Failed, dataDropsCount,
                                slaveMaxTimeMs)
                    };
                    res.ParamsResult.Add(par);
                }

                if (res.TestStatus == TestStatusEnum.Successfull)
                {
                    var par = new TestParamsResult(ipv6.Value ? IpV6Parameter : IpV4Parameter)
                    {
                        TestStatus = TestStatusEnum.Successfull,
                        Value =
                            string.Format(Resources.TestParamsResult_TCPCommunication_Successful, dataDropsCount,
                                slaveMaxTimeMs)
                    };
                    res.ParamsResult.Add(par);
                }
            }
            catch (Exception exception)
            {
                // Connect, timeout and end-of-stream errors end the test as failed, with the
                // exception message as the entry's value.
                res.TestStatus = TestStatusEnum.Failed;
                var par = new TestParamsResult(ipv6.Value ? IpV6Parameter : IpV4Parameter)
                {
                    TestStatus = TestStatusEnum.Failed,
                    Value = exception.Message
                };
                res.ParamsResult.Add(par);
            }
            finally
            {
                // Runs on every path, including the early return inside the try.
                client?.Close();
            }

            // EndDate is set here for the normal and exception paths; each early return sets its
            // own.
            res.EndDate = DateTime.Now;
            return res;
        }

        /// <summary>
        /// Checks every active TCP listener on this machine. IPEndPoint equality needs both the
        /// address and the port to match, so a listener on a different local address with the same
        /// port does not count.
        /// </summary>
        private bool IsPortAvailable(IPEndPoint ipEndPoint)
        {
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            var ipEndPoints = ipGlobalProperties.GetActiveTcpListeners();

            foreach (var address in ipEndPoints)
            {
                if (address.Equals(ipEndPoint))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// When disposing, stops any listener that DoMaster started.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _tcpListener?.Stop();
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Adds this test's checks to the base ones. A null collection, or one with more than six
        /// entries, gives one error. Otherwise Port, IPV6, MaxTime and PacketSize must each parse,
        /// while Loops and MaxDrops are optional. The values are read through the Parameters
        /// property, which in ProductConfiguration.Validate holds the same collection that is
        /// passed here.
        /// </summary>
        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            var errors = base.CheckParams(parameters);

            //many definitions with the same type
            ChecksDuplicates(_allowedParameters, errors, TestType);

            //checks only exists type
            ChecksAllowedParameters(_allowedParameters, errors);

            if ((parameters == null) || (parameters.Count > 6))
            {
                errors.Add(string.Format(Resources.Error_CommandWrongParams, TestType, "IPV4 or IPV6"));
            }
            else
            {
                var port = Parameters.GetInt(PortParameter);

                if (port == null)
                {
                    errors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, PortParameter,
                        TestType));
                }

                var ipv6 = Parameters.GetBool(IpV6Parameter);

                if (ipv6 == null)
                {
                    errors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, IpV6Parameter,
                        TestType));
                }

                var maxTime = Parameters.GetInt(MaxTimeParameter);
                if (maxTime == null)
                {
                    errors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues,
                        MaxTimeParameter, TestType));
                }

                var packetSize = Parameters.GetInt(PacketSizeParameter);
                if (packetSize == null)
                {
                    errors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues,
                        PacketSizeParameter, TestType));
                }
            }

            return errors;
        }
    }
}
