/*
 * Checks that OpenVPNConfigFileHandler writes the OpenVPN config and key files into the user's
 * OpenVPN folder, deletes them again, and reports an error when the server settings, the folder or
 * the key are missing. Each test runs in its own folder under the temp path, which the constructor
 * creates and Dispose removes with everything in it. NewDevice builds a device whose server
 * settings and two routes lead to a known config; only the secret changes between tests.
 */
using NetFIELDRemoteProxy.Classes;
using NetFIELDRemoteProxy.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NetFIELDRemoteProxy.Tests
{
    public class OpenVPNConfigFileHandlerTests : IDisposable
    {
        /// <summary>
        /// A random name keeps each test's files apart from other tests and from files left by
        /// earlier runs.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly NetFieldUser user;

        public OpenVPNConfigFileHandlerTests()
        {
            Directory.CreateDirectory(folder);
            // Only the folder is set; the config and key file names are fixed properties of
            // NetFieldUser.
            user = new NetFieldUser { OpenVPNConfigPath = folder };
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static Device NewDevice(string secretBase64)
        {
            return new Device
            {
                RemoteCredentials = new RemoteCredentials
                {
                    OpenVPNServer = new OpenVPNServer
                    {
                        Cipher = "AES-256-CBC",
                        Secret = secretBase64,
                        IfConfig = new IfConfig { ClientIP = "10.8.0.2", ServerIP = "10.8.0.1" }
                    }
                },
                OpenVPNClient = new OpenVPNClient
                {
                    LocalPort = 1194,
                    Routes = new List<Route>
                    {
                        new Route { Network = "192.168.10.0", Mask = "255.255.255.0", Gateway = "10.8.0.1" },
                        new Route { Network = "192.168.20.0", Mask = "255.255.0.0", Gateway = "10.8.0.1" }
                    }
                }
            };
        }

        [Fact]
        public void CreatesConfigAndKeyFilesAndDeletesThem()
        {
            // The device carries this text Base64-encoded, and the key file must hold the decoded
            // text exactly, newlines included.
            string key = "-----BEGIN OpenVPN Static key V1-----\nabc123\n-----END OpenVPN Static key V1-----\n";
            string configFile = folder + "\\" + user.OpenVPNConfigFile;
            string keyFile = folder + "\\" + user.OpenVPNKeyFile;

            ResultMessage result = OpenVPNConfigFileHandler.CreateLocalConfigFiles(NewDevice(Convert.ToBase64String(Encoding.UTF8.GetBytes(key))), user);

            Assert.Equal(ResultCode.Ok, result.resultCode);
            string[] lines = File.ReadAllLines(configFile);
            // In the secret line each backslash of the key path is doubled, so a folder C:\Temp\x
            // gives "secret C:\\Temp\\x\\RemoteProxy.key"; proto and dev come from the
            // OpenVPNClient defaults, and the routes follow in list order.
            Assert.Equal(new[]
            {
                "remote 127.0.0.1 1194",
                "cipher AES-256-CBC",
                "proto tcp-client",
                "auth-nocache",
                "dev tun",
                "ifconfig 10.8.0.2 10.8.0.1",
                "secret " + folder.Replace("\\", "\\\\") + "\\\\" + user.OpenVPNKeyFile,
                "route 192.168.10.0 255.255.255.0 10.8.0.1",
                "route 192.168.20.0 255.255.0.0 10.8.0.1"
            }, lines);
            Assert.Equal(key, File.ReadAllText(keyFile));

            Assert.Equal(ResultCode.Ok, OpenVPNConfigFileHandler.DeleteOpenVPNFiles(user).resultCode);
            Assert.False(File.Exists(configFile));
            Assert.False(File.Exists(keyFile));
            // A second delete, with the files already gone, still reports Ok.
            Assert.Equal(ResultCode.Ok, OpenVPNConfigFileHandler.DeleteOpenVPNFiles(user).resultCode);
        }

        [Fact]
        public void ReportsMissingServerPathOrKey()
        {
            Device noServer = NewDevice("a2V5");
            // Without server settings the message only has to start with this text, so more may
            // follow it.
            noServer.RemoteCredentials.OpenVPNServer = null;
            ResultMessage result = OpenVPNConfigFileHandler.CreateLocalConfigFiles(noServer, user);
            Assert.Equal(ResultCode.Error, result.resultCode);
            Assert.StartsWith("No OpenVPN configuration received from device.", result.message);

            // A new NetFieldUser has an empty OpenVPNConfigPath, which counts as no folder
            // selected.
            result = OpenVPNConfigFileHandler.CreateLocalConfigFiles(NewDevice("a2V5"), new NetFieldUser());
            Assert.Equal(ResultCode.Error, result.resultCode);
            Assert.Equal("No OpenVPN configuration path selected", result.message);

            result = OpenVPNConfigFileHandler.CreateLocalConfigFiles(NewDevice(""), user);
            Assert.Equal(ResultCode.Error, result.resultCode);
            Assert.Equal("Invalid OpenVPN key", result.message);
            // A rejected key must not leave a key file behind.
            Assert.False(File.Exists(folder + "\\" + user.OpenVPNKeyFile));
        }
    }
}
