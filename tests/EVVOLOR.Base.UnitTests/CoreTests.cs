/*
 * Tests the core helpers. They cover symmetric encryption and its padding, and RSA transport of a
 * session key. They also cover the state and change events of ConnectionInfo, the expansion of a
 * leading environment variable in paths, and enum descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using EVVOLOR.Base.Core;
using EVVOLOR.Base.Extensions;
using EVVOLOR.Base.Tests;
using EVVOLOR.Tests.List;
using Xunit;

namespace EVVOLOR.Base.UnitTests
{
    public class CoreTests
    {
        [Fact]
        public void SymmetricEncryptionComesBackZeroPadded()
        {
            var key = CryptoHelper.GenerateSymmetricKey();
            var data = new byte[] { 1, 2, 3, 4, 5 };

            var encrypted = CryptoHelper.EncryptWithSymmetricKey(key, data);
            // Only the first five bytes are compared, which shows the data does not appear in
            // clear at the start of the ciphertext.
            Assert.NotEqual(data, encrypted.Take(5));
            var decrypted = CryptoHelper.DecryptWithSymmetricKey(key, encrypted);

            // Five bytes come back as sixteen: the data followed by eleven zeros. Decryption does
            // not strip the padding, so callers must keep the original length.
            Assert.Equal(data.Concat(new byte[11]), decrypted);
        }

        [Fact]
        public void SessionKeyTravelsUnderThePublicKey()
        {
            var keys = CryptoHelper.GenerateAsymmetricKeys();
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(keys.PublicKey);
                // Generated key pairs are 2048-bit RSA.
                Assert.Equal(2048, rsa.KeySize);
            }
            var sessionKey = CryptoHelper.GenerateSymmetricKey();

            var encrypted = sessionKey.Encrypt(keys.PublicKey);

            Assert.False(sessionKey.Equals(encrypted));
            // Encrypting with the public key changes the key's value, and only decryption with the
            // private key gives back an equal key.
            Assert.True(sessionKey.Equals(encrypted.Decrypt(keys.PrivateKey)));
        }

        [Fact]
        public void ConnectionInfoFollowsItsState()
        {
            var slave = new ConnectionInfo { SessionKey = CryptoHelper.GenerateSymmetricKey(), IsConnected = true };
            Assert.NotNull(slave.SessionKey);
            slave.IsConnected = false;
            // Setting IsConnected to false clears the session key.
            Assert.Null(slave.SessionKey);

            var changed = new List<string>();
            slave.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            slave.Port = 5000;
            // One Port assignment raises two events, Port first and then IPAndPort.
            Assert.Equal(new[] { "Port", "IPAndPort" }, changed);

            Assert.Null(slave.FileLogName);
            slave.ProductRole = new ProductRole { Name = "Server" };
            slave.Hostname = "host/one";
            slave.IPAddress = IPAddress.Loopback;
            // The name joins role, hostname and address with spaces and adds .txt. The slash in
            // the hostname becomes a space, so "host/one" turns into "host one".
            Assert.Equal("Server host one 127.0.0.1.txt", slave.FileLogName);
        }

        [Fact]
        public void GetFilePathExpandsALeadingVariable()
        {
            Environment.SetEnvironmentVariable("EVVOLOR_UNIT_TESTS", "/data");

            // Only a variable at the start is expanded. An unset variable stays as written, and
            // one further along the path is not touched. The backslash after "/data" is kept as
            // is.
            Assert.Equal(@"/data\a.txt", @"%EVVOLOR_UNIT_TESTS%\a.txt".GetFilePath());
            Assert.Equal(@"%EVVOLOR_UNIT_TESTS_UNSET%\a.txt", @"%EVVOLOR_UNIT_TESTS_UNSET%\a.txt".GetFilePath());
            Assert.Equal(@"a\%EVVOLOR_UNIT_TESTS%\b.txt", @"a\%EVVOLOR_UNIT_TESTS%\b.txt".GetFilePath());
        }

        [Fact]
        public void GetEnumDescriptionFallsBackToTheName()
        {
            // A value with a description gives that text, and one without gives its name.
            Assert.Equal("Local Disk", HddTest.DriveTypeEnum.LocalDisk.GetEnumDescription());
            Assert.Equal("Failed", TestStatusEnum.Failed.GetEnumDescription());
        }
    }
}
