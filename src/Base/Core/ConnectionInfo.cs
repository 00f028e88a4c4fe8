/*
 * Models a network peer as an observable object: ConnectionInfo holds host name, IPv4 and IPv6
 * addresses, port, role, selection, connection and check state, and raises PropertyChanged from
 * each of those setters so bound views refresh. Marking it disconnected also clears its
 * SessionKey, a SymmetricKey that holds a key and IV pair and passes them through CryptoHelper's
 * asymmetric encrypt and decrypt using XML key strings. AsymmetricKeys only carries a public and
 * private key string pair.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;

namespace EVVOLOR.Base.Core
{
    public class ConnectionInfo : INotifyPropertyChanged
    {
        private bool _isMasterIp;
        private bool _isSelected;
        private bool _isConnected;
        private ProductRole _productRole;
        private string _hostname;
        private IPAddress _ipAddress;
        private IPAddress _ipAddressV6;
        private int _port;
        private bool? _checkStatus;

        /// <summary>
        /// Set once per instance in the constructor to a new Guid, and the private setter keeps it
        /// fixed, so it identifies a connection even when host, address and port change.
        /// </summary>
        public Guid ConnectionInfoID { get; private set; }

        public ConnectionInfo()
        {
            ConnectionInfoID = Guid.NewGuid();
            // This goes through the setter, but no handler can be attached yet, so nothing is
            // raised. Until a role is assigned, FileLogName returns null.
            ProductRole = null;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsSelected
        {
            get { return _isSelected; }
            // No setter compares with the old value, so assigning the same value still raises
            // PropertyChanged.
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                // Only false clears the key, and setting true leaves any existing SessionKey in
                // place. SessionKey is an auto-property, so clearing it raises no notification.
                if(_isConnected == false)
                    SessionKey = null;
                OnPropertyChanged("IsConnected");
            }
        }

        public ProductRole ProductRole
        {
            get { return _productRole; }
            set
            {
                _productRole = value;
                OnPropertyChanged("ProductRole");
            }
        }

        public bool IsMasterIp
        {
            get { return _isMasterIp; }
            set
            {
                _isMasterIp = value;
                OnPropertyChanged("IsMasterIp");
            }
        }

        public string Hostname
        {
            get { return _hostname; }
            set
            {
                _hostname = value;
                OnPropertyChanged("Hostname");
            }
        }

        public IPAddress IPAddress
        {
            set
            {
                _ipAddress = value;
                OnPropertyChanged("IPAddress");
                // IPAndPort is derived from IPAddress, so its change is announced too.
                OnPropertyChanged("IPAndPort");
            }
            get { return _ipAddress; }
        }

        public IPAddress IPAddressV6
        {
            set
            {
                _ipAddressV6 = value;
                OnPropertyChanged("IPAddressV6");
            }
            get { return _ipAddressV6; }
        }

        public int Port
        {
            set
            {
                _port = value;
                OnPropertyChanged("Port");
                OnPropertyChanged("IPAndPort");
            }
            get { return _port; }
        }

        public bool? CheckStatus
        {
            set
            {
                _checkStatus = value;
                OnPropertyChanged("CheckStatus");
            }
            get { return _checkStatus; }
        }

        /// <summary>
        /// These three are plain auto-properties, and changes to them are not announced.
        /// </summary>
        public string PublicKey { set; get; }
        public SymmetricKey SessionKey { set; get; }
        public IPAddress FromIPAddress { set; get; }

        public string IPAndPort
        {
            get { return String.Format("{0}:{1}", IPAddress, Port); }
        }

        public string FileLogName
        {
            get
            {
                if (ProductRole != null)
                {
                    string fileName = string.Format(ProductRole.Name + " " + Hostname + " " + IPAddress?.ToString() + ".txt");
                    // Splitting on each invalid file-name character and rejoining with spaces
                    // turns every such character into a space, for example the colons of an IPv6
                    // address on Windows.
                    fileName = String.Join(" ", fileName.Split(Path.GetInvalidFileNameChars()));

                    return fileName;
                }
                else
                {
                    return null;
                }
            }
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }


    /// <summary>
    /// Stores the arrays as passed in, without copying them. Equals compares both arrays byte by
    /// byte rather than by reference.
    /// </summary>
    [Serializable]
    public class SymmetricKey : IEquatable<SymmetricKey>
    {
        public SymmetricKey(byte[] key, byte[] iv)
        {
            Key = key;
            IV = iv;
        }

        public byte[] Key { get; }
        public byte[] IV { get; }

        public bool Equals(SymmetricKey other)
        {
            return other != null 
                && Key.SequenceEqual(other.Key)
                && IV.SequenceEqual(other.IV);
        }

        /// <summary>
        /// Key and IV are encrypted separately with the same public key XML, and the result is a
        /// new instance, so this one is unchanged. Decrypt reverses this with XML that includes the
        /// private part.
        /// </summary>
        public SymmetricKey Encrypt(string publicKeyXml)
        {
            var encryptedKey = CryptoHelper.EncryptAsymmetric(Key, publicKeyXml);
            var encryptedIv = CryptoHelper.EncryptAsymmetric(IV, publicKeyXml);
            return new SymmetricKey(encryptedKey, encryptedIv);
        }

        public SymmetricKey Decrypt(string publicAndPrivateKeyXml)
        {
            var decryptedKey = CryptoHelper.DecryptAsymmetric(Key, publicAndPrivateKeyXml);
            var decryptedIv = CryptoHelper.DecryptAsymmetric(IV, publicAndPrivateKeyXml);
            return new SymmetricKey(decryptedKey, decryptedIv);
        }
    }

    public class AsymmetricKeys
    {
        public string PublicKey { set; get; }
        public string PrivateKey { set; get; }

        public AsymmetricKeys()
        {
        }
    }
}
