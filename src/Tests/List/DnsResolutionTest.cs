/*
 * Checks that each peer's hostname resolves, through DNS, to the IPv4 or IPv6 address that peer
 * reports. DoMaster reads the IPV4 and IPV6 flags and fills _dnsResolutionParameters with one
 * entry per qualifying slave and requested family, and DoSlave works only from that list. DoSlave
 * first fails if a requested family has no entries. It then resolves the entries in order,
 * reporting progress, and stops at the first address that is missing or does not resolve.
 * CheckParams requires both flags to be present as booleans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EVVOLOR.Base;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Properties;
using EVVOLOR.Base.Tests;

namespace EVVOLOR.Tests.List
{
    /// <summary>
    /// Holds one expected mapping: the address a hostname should resolve to and the family it was
    /// collected for.
    /// </summary>
    [Serializable]
    public class DnsResolutionParameter
    {
        public IPAddress IPAddress { get; }
        public string Hostname { get; }
        public AddressFamily AddressFamily { get; }

        public DnsResolutionParameter(IPAddress ipAddress, string hostname, AddressFamily addressFamily)
        {
            IPAddress = ipAddress;
            Hostname = hostname;
            AddressFamily = addressFamily;
        }
    }

    [Serializable]
    public class DnsResolutionTest : BaseTest
    {
        public override string TestType => "DnsResolution";

        /// <summary>
        /// Filled by DoMaster and read by DoSlave. Nothing here clears it, so each DoMaster call
        /// appends more entries.
        /// </summary>
        private readonly List<DnsResolutionParameter> _dnsResolutionParameters = new List<DnsResolutionParameter>();

        private readonly List<string> _allowedParameters =
            new List<string>
            {
                IpV4Parameter,
                IpV6Parameter
            };

        public DnsResolutionTest(TestParameterCollection parameters) : base(parameters)
        {
        }

        public override void DoMaster(EVVOLORContext context, TestArgument arg)
        {
            // Both flags must have values, because .Value throws InvalidOperationException when a
            // flag is absent; CheckParams requires both.
            bool? isV4 = this.Parameters.GetBool(IpV4Parameter);
            bool? isV6 = this.Parameters.GetBool(IpV6Parameter);
            // Iterates a copy of context.Slaves, so context and its Slaves must be non-null; the
            // list constructor throws ArgumentNullException otherwise.
            foreach (ConnectionInfo slave in new List<ConnectionInfo>(context?.Slaves))
            {
                if (slave.ProductRole == null)
                {
                    continue;
                }

                // Slaves with an empty role name, or whose role name equals arg.CustomParam, are
                // left out.
                if (string.IsNullOrEmpty(slave.ProductRole.Name) || slave.ProductRole?.Name == arg?.CustomParam)
                {
                    continue;
                }

                if (isV4.Value)
                {
                    _dnsResolutionParameters.Add(new DnsResolutionParameter(slave.IPAddress, slave.Hostname, AddressFamily.InterNetwork));
                }

                // A slave can add one entry per family. A null IPAddressV6 is kept and fails later
                // in DoSlave.
                if (isV6.Value)
                {
                    _dnsResolutionParameters.Add(new DnsResolutionParameter(slave.IPAddressV6, slave.Hostname, AddressFamily.InterNetworkV6));
                }
            }
        }

        public override TestResult DoSlave(TestArgument arg)
        {
            TestResult result = new TestResult();
            bool? isV4 = this.Parameters.GetBool(IpV4Parameter);
            bool? isV6 = this.Parameters.GetBool(IpV6Parameter);

            try
            {
                if (isV4.Value)
                {
                    // A requested family with no collected entries fails at once. IPv4 is checked
                    // first, so when both families are missing only IPv4 is reported.
                    if (_dnsResolutionParameters.All(a => a.AddressFamily != AddressFamily.InterNetwork))
                    {
                        TestParamsResult testParamsResult = new TestParamsResult(IpV4Parameter)
                        {
                            TestStatus = TestStatusEnum.Failed,
                            Value = Resources.TestParamsResult_DNSResolution_IPv4NotFound
                        };

                        result.ParamsResult.Add(testParamsResult);
                        result.TestStatus = TestStatusEnum.Failed;
                        result.EndDate = DateTime.Now;

                        return result;
                    }
                }

                if (isV6.Value)
                {
                    if (_dnsResolutionParameters.All(a => a.AddressFamily != AddressFamily.InterNetworkV6))
                    {
                        TestParamsResult testParamsResult = new TestParamsResult(IpV6Parameter)
                        {
                            TestStatus = TestStatusEnum.Failed,
                            Value = Resources.TestParamsResult_DNSResolution_IPv6NotFound
                        };

                        result.ParamsResult.Add(testParamsResult);
                        result.TestStatus = TestStatusEnum.Failed;
                        result.EndDate = DateTime.Now;

                        return result;
                    }
                }

                for (int i = 0; i < _dnsResolutionParameters.Count; i++)
                {
                    // The first failing entry ends the run with a single entry named for its
                    // family, and later entries are not checked.
                    if (_dnsResolutionParameters[i].IPAddress == null ||
                        !CheckDnsResolution(_dnsResolutionParameters[i]))
                    {
                        result.EndDate = DateTime.Now;
                        result.TestStatus = TestStatusEnum.Failed;

                        TestParamsResult testParamsResult = new TestParamsResult(
                            _dnsResolutionParameters[i].AddressFamily == AddressFamily.InterNetworkV6
                                ? IpV6Parameter
                                : IpV4Parameter)
                        {
                            TestStatus = TestStatusEnum.Failed,
                            Value = _dnsResolutionParameters[i].IPAddress != null
                                ? string.Format(Resources.TestParamsResult_DNSResolution,
                                    _dnsResolutionParameters[i].IPAddress, _dnsResolutionParameters[i].Hostname)
                                : string.Format(Resources.Error_CantGetIPAddress, _dnsResolutionParameters[i].Hostname)
                        };

                        result.ParamsResult.Add(testParamsResult);

                        return result;
                    }

                    // Counts the entry just checked, so a run that checks every entry ends at 100.
                    // For example, with 4 entries it reports 25, 50, 75, 100.
                    int percent = ((i + 1) * 100) / _dnsResolutionParameters.Count;
                    ChangeProgressPercent(percent);
                }

                // Reached when every entry resolved, including an empty list. With both flags
                // false nothing is collected, and the test succeeds.
                result.TestStatus = TestStatusEnum.Successfull;
            }
            catch (Exception err)
            {
                // Any exception adds one entry with its message for each requested family, so both
                // flags true gives two entries.
                if (isV4.Value)
                {
                    result.TestStatus = TestStatusEnum.Failed;
                    TestParamsResult testParamsResult = new TestParamsResult(IpV4Parameter)
                    {
                        TestStatus = TestStatusEnum.Failed,
                        Value = err.Message
                    };

                    result.ParamsResult.Add(testParamsResult);
                }

                if (isV6.Value)
                {
                    result.TestStatus = TestStatusEnum.Failed;
                    TestParamsResult testParamsResult = new TestParamsResult(IpV6Parameter)
                    {
                        TestStatus = TestStatusEnum.Failed,
                        Value = err.Message
                    };

                    result.ParamsResult.Add(testParamsResult);
                }

                result.TestStatus = TestStatusEnum.Failed;
            }

            result.EndDate = DateTime.Now;

            return result;
        }

        /// <summary>
        /// Returns whether the hostname's DNS answer contains the expected address. Any exception,
        /// such as an unknown host, gives false instead.
        /// </summary>
        private bool CheckDnsResolution(DnsResolutionParameter parameter)
        {
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(parameter.Hostname);
                // IPAddress equality for IPv6 includes the scope id. Clearing it lets a returned
                // fe80::1%12 match an expected fe80::1 whose scope id is 0.
                addresses.Where(w => w.AddressFamily == AddressFamily.InterNetworkV6).ToList()
                    .ForEach(f => f.ScopeId = 0);
                return addresses.Contains(parameter.IPAddress);
            }
            catch
            {
                return false;
            }
        }
        
        public override List<string> CheckParams(TestParameterCollection parameters)
        {
            var errors = base.CheckParams(parameters);

            ChecksDuplicates(_allowedParameters, errors, TestType);

            ChecksAllowedParameters(_allowedParameters, errors);

            // A null collection or more than two parameters produces one error; otherwise each
            // flag is checked on its own.
            if (parameters == null || parameters.Count > _allowedParameters.Count)
            {
                errors.Add(
                    string.Format(Resources.Error_CommandWrongParams, TestType,
                        "IPV4 or IPV6"));
            }
            else
            {
                bool? isV4 = this.Parameters.GetBool(IpV4Parameter);
                // Each flag is required, because DoMaster and DoSlave read both with .Value.
                if (!isV4.HasValue)
                {
                    errors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, IpV4Parameter,
                        TestType));
                }

                bool? isV6 = this.Parameters.GetBool(IpV6Parameter);
                if (!isV6.HasValue)
                {
                    errors.Add(string.Format(Resources.Error_CommandParameterDoesntContainValidValues, IpV6Parameter,
                        TestType));
                }
            }

            return errors;
        }
        
        /// <summary>
        /// Parameter names shared by the flags, the result entries and validation.
        /// </summary>
        private const string IpV4Parameter = "IPV4";
        private const string IpV6Parameter = "IPV6";
    }
}
