/*
 * Tests how RegistryHandler keeps a NetFieldUser under a key of the current user's registry: the
 * defaults written on first run, a round trip with the password encrypted, and what happens to a
 * password that cannot be decrypted or is stored as plain text. The constructor and Dispose both
 * delete the whole key tree, so each test starts and ends with nothing stored; the false argument
 * means an absent key is not an error. StoredValue reads a raw value straight from the registry,
 * so the tests see what was written rather than what the handler returns.
 */
using Microsoft.Win32;
using NetFIELDRemoteProxy.Classes;
using NetFIELDRemoteProxy.Models;
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace NetFIELDRemoteProxy.Tests
{
    public class RegistryHandlerTests : IDisposable
    {
        private const string keyName = @"SOFTWARE\Zaldato\nfRemoteClient";

        public RegistryHandlerTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
        }

        private static object StoredValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName))
            {
                return key.GetValue(name);
            }
        }

        [Fact]
        public void FirstRunStoresDefaults()
        {
            // With nothing stored, InitUserData returns false and writes the user's values, which
            // for a new NetFieldUser are empty strings and false.
            Assert.False(RegistryHandler.InitUserData(new NetFieldUser()));

            Assert.Equal("", StoredValue("api"));
            Assert.Equal("", StoredValue("user"));
            Assert.Equal("", StoredValue("password"));
            // Convert.ToBoolean reads the stored flag, which is kept as a number, as a later test
            // shows with 0.
            Assert.False(Convert.ToBoolean(StoredValue("rememberPassword")));
            Assert.Equal("", StoredValue("openVPNConfigPath"));
        }

        [Fact]
        public void SavedUserLoadsBackWithEncryptedPassword()
        {
            // RememberPassword is true here, so the password has to be kept.
            RegistryHandler.SaveUserData(new NetFieldUser
            {
                ApiPrefix = "api.example.test",
                UserName = "user@example.test",
                UserPassword = "s3cret",
                RememberPassword = true,
                OpenVPNConfigPath = "/tmp/vpn"
            });
            NetFieldUser loaded = new NetFieldUser();

            Assert.True(RegistryHandler.InitUserData(loaded));

            Assert.Equal("api.example.test", loaded.ApiPrefix);
            Assert.Equal("user@example.test", loaded.UserName);
            Assert.Equal("s3cret", loaded.UserPassword);
            Assert.True(loaded.RememberPassword);
            Assert.Equal("/tmp/vpn", loaded.OpenVPNConfigPath);
            // The raw value must differ from the password, so it is stored encrypted and only
            // InitUserData turns it back into plain text.
            Assert.NotEqual("s3cret", StoredValue("password"));
        }

        // Mono closes every handle on a key when one of them is closed. The plain-text fallback of
        // DecryptPassword opens and closes its own handle inside InitUserData, so under Mono the two
        // tests below call DecryptPassword on the stored value, as InitUserData does.
        [Fact]
        public void PasswordIsNotKeptWithoutRememberPassword()
        {
            // RememberPassword stays false.
            RegistryHandler.SaveUserData(new NetFieldUser { ApiPrefix = "api.example.test", UserName = "user@example.test", UserPassword = "s3cret" });

            // The flag is stored as the integer 0, not as a string.
            Assert.Equal(0, StoredValue("rememberPassword"));
            // Without RememberPassword the stored value decrypts to "", so no password is kept.
            Assert.Equal("", RegistryHandler.DecryptPassword((string)StoredValue("password")));
        }

        [Fact]
        public void CiphertextThatCannotBeDecryptedGivesNoPasswordAndStaysStored()
        {
            // Encrypted for another assembly version, whose name is the entropy.
            string stored = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("s3cret"), Encoding.ASCII.GetBytes("RemoteProxy, Version=0.0.0.1"), DataProtectionScope.CurrentUser));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue("password", stored);
            }

            // A value that fails to decrypt gives an empty password.
            Assert.Equal("", RegistryHandler.DecryptPassword(stored));
            // The failed value is left as it was in the registry.
            Assert.Equal(stored, StoredValue("password"));
        }

        [Fact]
        public void PlainTextPasswordIsReturnedAndStoredEncrypted()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue("password", "plain");
            }

            // A plain-text value is returned unchanged and, as the next lines check, written back
            // encrypted in the same call.
            Assert.Equal("plain", RegistryHandler.DecryptPassword((string)StoredValue("password")));

            string stored = (string)StoredValue("password");
            Assert.NotEqual("plain", stored);
            Assert.Equal("plain", RegistryHandler.DecryptPassword(stored));
        }
    }
}
