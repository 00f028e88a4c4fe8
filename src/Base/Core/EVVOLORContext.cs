/*
 * Holds application-wide state: slave and master connections, product roles, port, key pair, and
 * product name and version. The collections are created once behind private setters, so callers
 * change their contents, never the instances, and Slaves and ProductRoles report additions and
 * removals.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EVVOLOR.Base.Core
{
    public class EVVOLORContext
    {
        public EVVOLORContext()
        {
            Slaves = new ObservableCollection<ConnectionInfo>();
            ProductRoles = new ObservableCollection<ProductRole>();
            Masters = new List<ConnectionInfo>();

        }
        public ObservableCollection<ConnectionInfo> Slaves { get; private set; }
        public List<ConnectionInfo> Masters { get; private set; }
        public ObservableCollection<ProductRole> ProductRoles { get; private set; }
        public int Port { get; set; }
        public AsymmetricKeys AsymmetricKeys { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
    }
}
