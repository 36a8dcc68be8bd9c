/*
 * Builds an OpenVPN client configuration from a device's reported server settings and the user's
 * chosen folder, then writes it and the decoded static key as two files in that folder, or deletes
 * both again. The create path resets a shared static ResultMessage and lets the two private
 * writers record any error on it, so the Ok code is set only after both writes return true. The
 * delete path keeps its own result and succeeds when the files are already gone.
 */
using NetFIELDRemoteProxy.Models;
using System;
using System.Linq;
using System.Text;

namespace NetFIELDRemoteProxy.Classes
{
    /// <summary>
    /// Each create call starts a new ResultMessage, which the file writers below fill in.
    /// </summary>
    public static class OpenVPNConfigFileHandler
    {
        /// <summary>
        /// Shared with WriteConfigFile and WriteKeyFile, which set Error and a message on it;
        /// CreateLocalConfigFiles replaces it first so the outcome of an earlier call does not
        /// carry into the next one.
        /// </summary>
        private static ResultMessage resultMessage = new ResultMessage();

        // OpenVPN Client configruation file parameters
        private const string paramRemote = "remote";
        private const string paramCipher = "cipher";
        private const string paramDisablePasswordCache = "auth-nocache";
        private const string paramProtocol = "proto";
        private const string paramDevice = "dev";
        private const string paramSecretPath = "secret";
        private const string paramInterface = "ifconfig";
        private const string paramRoute = "route";

        public static ResultMessage CreateLocalConfigFiles(Device device, NetFieldUser netFieldUser)
        {
            resultMessage = new ResultMessage();
            if (device.RemoteCredentials.OpenVPNServer == null)
            {
                resultMessage.resultCode = ResultCode.Error;
                resultMessage.message = "No OpenVPN configuration received from device. Make sure you are using netFIELD OS version >= 2.2 on this device";
                return resultMessage;
            }
            // An empty folder path skips all writing and falls through to the error at the end of
            // the method.
            if(netFieldUser.OpenVPNConfigPath.Length > 0)
            {
                // The client is pointed at the loopback address and the device's local port rather
                // than at the device itself, so the connection goes through a port on this
                // machine.
                string config = $"{paramRemote} 127.0.0.1 {device.OpenVPNClient.LocalPort}{Environment.NewLine}";
                config += $"{paramCipher} {device.RemoteCredentials.OpenVPNServer.Cipher}{Environment.NewLine}";
                config += $"{paramProtocol} {device.OpenVPNClient.Protocol}{Environment.NewLine}";
                config += $"{paramDisablePasswordCache}{Environment.NewLine}";
                config += $"{paramDevice} {device.OpenVPNClient.Device}{Environment.NewLine}";
                config += $"{paramInterface} {device.RemoteCredentials.OpenVPNServer.IfConfig.ClientIP} {device.RemoteCredentials.OpenVPNServer.IfConfig.ServerIP}{Environment.NewLine}";
                // Each backslash in the folder is doubled, and the separator before the key file
                // name is written doubled too, e.g. folder C:\vpn with key file k.key gives the
                // line secret C:\\vpn\\k.key.
                config += $"{paramSecretPath} {netFieldUser.OpenVPNConfigPath.Replace("\\", "\\\\")}\\\\{netFieldUser.OpenVPNKeyFile}{Environment.NewLine}";
                // One route line per configured route, in list order; an empty list adds no route
                // lines.
                foreach (Route route in device.OpenVPNClient.Routes)
                {
                    config += $"{paramRoute} {route.Network} {route.Mask} {route.Gateway}{Environment.NewLine}";
                }
                
                //create OpenVPN config file
                if (WriteConfigFile(netFieldUser.OpenVPNConfigPath, netFieldUser.OpenVPNConfigFile, config))
                {
                    //create secret file
                    if(WriteKeyFile(netFieldUser.OpenVPNConfigPath, netFieldUser.OpenVPNKeyFile, DecodeDeviceKey(device.RemoteCredentials.OpenVPNServer.Secret)))
                    {
                        resultMessage.resultCode = ResultCode.Ok;
                    }
                }
                return resultMessage;
            }
            resultMessage.resultCode = ResultCode.Error;
            resultMessage.message = "No OpenVPN configuration path selected";
            return resultMessage;
        }

        /// <summary>
        /// Turns the Base64 secret sent by the device into its UTF-8 text, which becomes the key
        /// file's content unchanged.
        /// </summary>
        private static string DecodeDeviceKey(string keyBase64 )
        {
            byte[] keyBytes = Convert.FromBase64String(keyBase64);
            return Encoding.UTF8.GetString(keyBytes);
        }

        private static bool WriteConfigFile(string path, string file, string config)
        {
            try
            {
                // Overwrites any existing file of that name; here the path is joined with a single
                // backslash, unlike the doubled form written inside the config text.
                System.IO.File.WriteAllText(path + "\\" + file, config);
                return true;
            }
            catch(System.IO.IOException)
            {
                resultMessage.resultCode = ResultCode.Error;
                resultMessage.message = "OpenVPN config file could not be saved.";
                return false;
            }
        }

        private static bool WriteKeyFile(string path, string file, string key)
        {
            // An empty decoded key writes no file and reports an invalid key instead.
            if (key.Length > 0)
            {
                try
                {
                    System.IO.File.WriteAllText(path + "\\" + file, key);
                    return true;
                }
                catch (System.IO.IOException)
                {
                    resultMessage.resultCode = ResultCode.Error;
                    resultMessage.message = "OpenVPN key file could not be saved.";
                    return false;
                }
            }
            resultMessage.resultCode = ResultCode.Error;
            resultMessage.message = "Invalid OpenVPN key";
            return false;
        }

        /// <summary>
        /// Delete the OpenVPN configuration files
        /// </summary>
        public static ResultMessage DeleteOpenVPNFiles(NetFieldUser netFieldUser)
        {
            // Uses a local ResultMessage; the create path keeps its own in a field for the writers.
            ResultMessage result = new ResultMessage();

            try
            {
                // Each file is deleted only if present, so a call with one or both files already
                // gone still returns Ok.
                if(System.IO.File.Exists(netFieldUser.OpenVPNConfigPath + "\\" + netFieldUser.OpenVPNConfigFile)){
                    System.IO.File.Delete(netFieldUser.OpenVPNConfigPath + "\\" + netFieldUser.OpenVPNConfigFile);
                }
                if(System.IO.File.Exists(netFieldUser.OpenVPNConfigPath + "\\" + netFieldUser.OpenVPNKeyFile))
                {
                    System.IO.File.Delete(netFieldUser.OpenVPNConfigPath + "\\" + netFieldUser.OpenVPNKeyFile);
                }
                result.resultCode = ResultCode.Ok;
                return result;
            }
            catch(System.IO.IOException)
            {
                result.resultCode = ResultCode.Error;
                result.message = "OpenVPN configuration files could not deleted.";
                return result;
            }
        }

    }
}
