/*
 * Runs a UDP round-trip test between two machines. DoMaster starts a background task that binds to
 * the master address and, for each of Loops datagrams, echoes what it receives to the slave
 * address on the same port. DoSlave binds to the slave address, sends a PacketSize buffer, waits
 * for the echo, records the slowest round trip and counts wrong replies, then grades the run
 * against MaxDrops and MaxTime. DoMaster returns as soon as the task is started, and Dispose
 * cancels that task and waits for it to end before releasing it.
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

namespace EVVOLOR.Base.Tests.List
{
    [Serializable]
    public sealed class UDPCommunication : BaseTest
    {
        /// <summary>
        /// The seven parameter names CheckParams accepts, used for its duplicate and unknown-name
        /// checks.
        /// </summary>
        private readonly List<string> _allowedParameters;

        /// <summary>
        /// Runtime-only state from the latest DoMaster call, kept out of serialization and released
        /// in Dispose.
        /// </summary>
        [NonSerialized]
        private Task _listenerTask;
        [NonSerialized]
        private CancellationTokenSource _cts;

        public override int Timeout => 100000;

        private const string PortParameter = "Port";
        private const string IpV4Parameter = "IPV4";
        private const string IpV6Parameter = "IPV6";
        private const string MaxTimeParameter = "MaxTime";
        private const string LoopsParameter = "Loops";
        private const string MaxDropsParameter = "MaxDrops";
        private const string PacketSizeParameter = "PacketSize";

        public UDPCommunication(TestParameterCollection parameters)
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
            get { return "UDPCommunication"; }
        }

        public override void DoMaster(EVVOLORContext context, TestArgument arg)
        {
            _cts = new CancellationTokenSource();
            // The token given to StartNew only stops the task from starting if it is already
            // cancelled. Once the task runs, the loop checks the token itself before each receive.
            _listenerTask = Task.Factory.StartNew(() =>
            {
                int? port = Parameters.GetInt(PortParameter);
                // Loops defaults to 1 when the parameter is absent, as on the slave.
                int? loops = Parameters.GetInt(LoopsParameter) ?? 1;
                int? maxTime = Parameters.GetInt(MaxTimeParameter);
                bool? isIpv6 = Parameters.GetBool(IpV6Parameter);
                UdpClient client = null;
                try
                {
                    // Calling Value on a missing parameter throws inside the task. The catch below
                    // logs it, so the master then echoes nothing but the cause is kept.
                    client = new UdpClient(new IPEndPoint(isIpv6.Value ? arg.MasterIPv6 : arg.MasterIP, port.Value));

                    // Example: MaxTime 2000 gives send and receive timeouts of 5000 ms. A receive
                    // that waits longer throws, which ends the loop through the catch.
                    client.Client.SendTimeout = maxTime.Value + 3000;
                    client.Client.ReceiveTimeout = maxTime.Value + 3000;
                    // Receive overwrites this wildcard with the sender. Replies do not go back to
                    // it but to the slave's configured address on the same port.
                    IPEndPoint ep = isIpv6.Value ? new IPEndPoint(IPAddress.IPv6Any, port.Value) : new IPEndPoint(IPAddress.Any, port.Value);
                    for (int i = 0; i < loops.Value; i++)
                    {
                        if (_cts.Token.IsCancellationRequested)
                            break;
                        byte[] input = client.Receive(ref ep);
                        // Echoed unchanged and without checking who sent it, so the slave can
                        // compare size and content.
                        client.Send(input, input.Length,
                            new IPEndPoint(isIpv6.Value ? arg.SlaveIPv6 : arg.SlaveIP, port.Value));
                    }
                }
                catch (Exception exception)
                {
                    AddLog(exception.Message);
                }
                finally
                {
                    client?.Close();
                }
            }, _cts.Token);
        }

        /// <summary>
        /// Fills the buffer with the byte value 32, the same value that CheckTestData tests for.
        /// </summary>
        private byte[] GenerateTestData(int length)
        {
            byte[] buffer = new byte[length];
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = 32;
            return buffer;
        }

        private bool CheckTestData(byte[] arr)
        {
            // An empty array passes, since All is true on no elements. DoSlave's length check
            // covers that case.
            return arr.All(el => el == 32);
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            TestResult result = new TestResult();
            int? port = Parameters.GetInt(PortParameter);
            int? maxTime = Parameters.GetInt(MaxTimeParameter);
            int? packetSize = Parameters.GetInt(PacketSizeParameter);
            // Relies on Port, MaxTime, PacketSize and IPV6 having values, as CheckParams requires.
            // These Value calls come before the try, so a missing value throws out of this method
            // instead of giving a failed result.
            byte[] testData = GenerateTestData(packetSize.Value);
            int? loops = Parameters.GetInt(LoopsParameter) ?? 1;
            bool? isIpv6 = Parameters.GetBool(IpV6Parameter);
            int maxTimeElapsed = 0;
            int dropped = 0;
            // Without a master address for the chosen family, the test fails at once without
            // opening a socket and reports under the IPV6 or IPV4 key.
            if (isIpv6.Value && arg?.MasterIPv6 == null)
            {
                TestParamsResult ipv6NotSupported = new TestParamsResult(IpV6Parameter)
                {
                    TestStatus = TestStatusEnum.Failed,
                    Value = Resources.TestParamsResult_IPv6IsNotSupported
                };
                result.TestStatus = TestStatusEnum.Failed;
                result.ParamsResult.Add(ipv6NotSupported);
                result.EndDate = DateTime.Now;
                return result;
            }
            if (isIpv6.Value == false  && arg?.MasterIP == null)
            {
                TestParamsResult ipv4NotSupported = new TestParamsResult(IpV4Parameter)
                {
                    TestStatus = TestStatusEnum.Failed,
                    Value = Resources.TestParamsResult_IPv4IsNotSupported
                };
                result.TestStatus = TestStatusEnum.Failed;
                result.ParamsResult.Add(ipv4NotSupported);
                result.EndDate = DateTime.Now;
                return result;
            }

            UdpClient remote = null;
            try
            {
                // The slave binds its own address on the same port it sends to, which is where the
                // master echoes.
                IPEndPoint from = new IPEndPoint(isIpv6.Value ? arg?.SlaveIPv6 : arg?.SlaveIP, port.Value);
                // This matches only an active UDP listener with exactly this address and port. A
                // listener on a wildcard address is not caught, and a bind that fails then ends in
                // the catch.
                if (!IsPortAvailable(from))
                {
                    result.TestStatus = TestStatusEnum.Failed;
                    TestParamsResult notAvail = new TestParamsResult(isIpv6.Value ? IpV6Parameter : IpV4Parameter)
                    {
                        TestStatus = TestStatusEnum.Failed,
                        Value = string.Format(Resources.Error_EndpointNotAvailable, from)
                    };
                    result.ParamsResult.Add(notAvail);
                    result.EndDate = DateTime.Now;
                    return result;
                }
                remote = new UdpClient(from);
                remote.Client.SendTimeout = maxTime.Value + 3000;
                remote.Client.ReceiveTimeout = maxTime.Value + 3000;
                IPEndPoint ep = isIpv6.Value ? new IPEndPoint(IPAddress.IPv6Any, port.Value) : new IPEndPoint(IPAddress.Any, port.Value);

                for (int i = 0; i < loops.Value; i++)
                {
                    // Timing spans the send, the master's echo and the receive, but not the pause
                    // at the end of the loop.
                    DateTime iterationStartDate = DateTime.Now;
                    remote.Send(testData, testData.Length, new IPEndPoint(isIpv6.Value ? arg.MasterIPv6 : arg.MasterIP, port.Value));
                    // The echo becomes the next datagram sent, so one buffer circulates, and a bad
                    // reply is counted and replaced with fresh data. A reply that never arrives is
                    // not counted as dropped: Receive times out and throws, which fails the whole
                    // test.
                    testData = remote.Receive(ref ep);
                    int timeElapsed = (int)(DateTime.Now - iterationStartDate).TotalMilliseconds;
                    if (maxTimeElapsed < timeElapsed)
                        maxTimeElapsed = timeElapsed;
                    if (testData.Length != packetSize || !CheckTestData(testData))
                    {
                        dropped ++;
                        testData = GenerateTestData(packetSize.Value);
                    }
                    // Integer percent of loops done, for example 25, 50, 75 and 100 with 4 loops.
                    ChangeProgressPercent((i + 1)* 100 / loops.Value);
                    Thread.Sleep(50);
                }

                // Drops decide the result only when MaxDrops is set and at least one occurred, so
                // without MaxDrops they never fail the test. For example, MaxDrops 2 with 3 drops
                // fails without checking time, while 1 drop with a slowest round trip of 1200 ms
                // against MaxTime 1000 fails on time.
                int? maxDrops = Parameters.GetInt(MaxDropsParameter);
                if (maxDrops.HasValue && dropped > 0)
                    result.TestStatus = dropped <= maxDrops ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                if (result.TestStatus != TestStatusEnum.Failed)
                    result.TestStatus = maxTimeElapsed <= maxTime ? TestStatusEnum.Successfull : TestStatusEnum.Failed;
                // The status is now Failed or Successfull, so exactly one summary entry with the
                // drop count and slowest time is added.
                if (result.TestStatus == TestStatusEnum.Failed)
                {
                    TestParamsResult failed = new TestParamsResult(isIpv6.Value ? IpV6Parameter : IpV4Parameter)
                    {
                        TestStatus = TestStatusEnum.Failed,
                        Value = string.Format(Resources.TestParamsResult_UDPCommunication_Failed, dropped, maxTimeElapsed)
                    };
                    result.ParamsResult.Add(failed);
                }
                if (result.TestStatus == TestStatusEnum.Successfull)
                {
                    TestParamsResult success = new TestParamsResult(isIpv6.Value ? IpV6Parameter : IpV4Parameter)
                    {
                        TestStatus = TestStatusEnum.Successfull,
                        Value = string.Format(Resources.TestParamsResult_UDPCommunication_Successful, dropped, maxTimeElapsed)
                    };
                    result.ParamsResult.Add(success);
                }
            }
            catch (Exception ex)
            {
                result.TestStatus = TestStatusEnum.Failed;
                TestParamsResult failed = new TestParamsResult(isIpv6.Value ? IpV6Parameter : IpV4Parameter)
                {
                    TestStatus = TestStatusEnum.Failed,
                    Value = ex.Message
                };
                result.ParamsResult.Add(failed);
            }
            finally
            {
                remote?.Close();
            }
            // EndDate is stamped on both the normal path and the exception path.
            result.EndDate = DateTime.Now;
            return result;
        }

        private bool IsPortAvailable(IPEndPoint ipEndPoint)
        {
            IPEndPoint[] activeUdpListeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners();
            foreach (var listener in activeUdpListeners)
            {
                if (listener.Equals(ipEndPoint))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Cancels, then polls in a tight loop until the listener is Canceled, RanToCompletion or
        /// Faulted, because Task.Dispose needs a finished task. A listener blocked in Receive only
        /// finishes after its timeout of MaxTime plus 3000 ms.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cts?.Cancel();
                if (_listenerTask != null)
                {
                    while (_listenerTask?.Status != TaskStatus.Canceled 
                        && _listenerTask?.Status != TaskStatus.RanToCompletion 
                        && _listenerTask?.Status != TaskStatus.Faulted)
                    {
                    }
                }
                _listenerTask?.Dispose();
                _cts?.Dispose();
            }
        }

        /// <summary>
        /// Adds the base errors and the duplicate and unknown-name errors, then rejects a null
        /// collection or one with more than six entries. Otherwise Port, IPV6, MaxTime and
        /// PacketSize must hold valid values, while Loops, MaxDrops and IPV4 are optional.
        /// </summary>
        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            List<string> retVal = base.CheckParams(parameters);

            ChecksDuplicates(_allowedParameters, retVal, TestType);
            ChecksAllowedParameters(_allowedParameters, retVal);

            if (parameters == null || parameters.Count > 6)
                retVal.Add(string.Format(Resources.Error_CommandWrongParams, TestType, IpV4Parameter + " or " + IpV6Parameter));
            else
            {
                int? port = Parameters.GetInt(PortParameter);
                if (!port.HasValue)
                    retVal.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, PortParameter, TestType));
                bool? isIPv6 = Parameters.GetBool(IpV6Parameter);
                if (!isIPv6.HasValue)
                    retVal.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, IpV6Parameter, TestType));
                int? maxTime = Parameters.GetInt(MaxTimeParameter);
                if (!maxTime.HasValue)
                    retVal.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, MaxTimeParameter, TestType));
                int? packetSize = Parameters.GetInt(PacketSizeParameter);
                if (!packetSize.HasValue)
                    retVal.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, PacketSizeParameter, TestType));
            }
            return retVal;
        }

    }
}
