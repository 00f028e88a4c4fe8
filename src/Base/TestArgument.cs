/*
 * Holds the master and slave addresses for IPv4 and IPv6, plus one custom string that tests read.
 */
using System.Net;

namespace EVVOLOR.Base
{
    public class TestArgument
    {
        public IPAddress SlaveIP { get; set; }

        public IPAddress MasterIP { get; set; }

        public IPAddress MasterIPv6 { get; set; }

        public IPAddress SlaveIPv6 { get; set; }

        public string CustomParam { get; set; }
    }
}
