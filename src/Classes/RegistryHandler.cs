/*
 * Keeps the user's connection settings in a per-user registry key and moves them into and out of a
 * NetFieldUser model. Loading reads each of five values if present and otherwise seeds the key
 * with the model's current value; saving writes all five back. The password is protected with
 * Windows DPAPI for the current user, with the assembly's full name as extra entropy, and is
 * stored only when the user chose to remember it. Decrypting also re-encrypts a stored value that
 * is not Base64, replacing it in the registry.
 */
using System;
using System.Net.Http;
using System.Text;
using Microsoft.Win32;
using System.Reflection;
using System.Security.Cryptography;

namespace NetFIELDRemoteProxy.Classes
{
    public static class RegistryHandler
    {
        /// <summary>
        /// Each method opens this subkey of the current user's hive through CreateSubKey, which
        /// also creates it when absent, so a first run starts from an empty key.
        /// </summary>
        private const String registryPrefix = @"SOFTWARE\Zaldato\nfRemoteClient";
        private const String regApi = @"api";
        private const String regUser = @"user";
        private const String regPassword = @"password";
        private const String regRememberPassword = @"rememberPassword";
        private const String regOpenVPNConfigPath = @"openVPNConfigPath";

        /// <summary>
        /// Each value is either copied from the registry into the model or, if missing, written
        /// from the model's current value, so after one call all five names exist in the key.
        /// </summary>
        public static bool InitUserData(Models.NetFieldUser netFieldUser)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPrefix))
            {
                if(key.GetValue(regApi) != null)
                {
                    netFieldUser.ApiPrefix = key.GetValue(regApi).ToString();
                } else
                {
                    key.SetValue(regApi, netFieldUser.ApiPrefix);
                }

                if (key.GetValue(regUser) != null)
                {
                    netFieldUser.UserName = key.GetValue(regUser).ToString();
                } else
                {
                    key.SetValue(regUser, netFieldUser.UserName);
                }

                if (key.GetValue(regPassword) != null)
                {
                    netFieldUser.UserPassword = DecryptPassword(key.GetValue(regPassword).ToString());
                } else
                {
                    // The plain model value is stored here unencrypted; the next load sends it
                    // through DecryptPassword, whose fallback encrypts it unless it reads as
                    // Base64; the empty default loads back as an empty password.
                    key.SetValue(regPassword, netFieldUser.UserPassword);
                }
                
                if (key.GetValue(regRememberPassword) != null)
                {
                    // Convert.ToBoolean accepts both forms stored here: the integer 1 or 0 written
                    // by SaveUserData, and the text True or False that SetValue writes for a bool
                    // on the first run.
                    netFieldUser.RememberPassword = Convert.ToBoolean(key.GetValue(regRememberPassword));
                } else
                {
                    key.SetValue(regRememberPassword, netFieldUser.RememberPassword);
                }
                
                if(key.GetValue(regOpenVPNConfigPath) != null)
                {
                    netFieldUser.OpenVPNConfigPath = key.GetValue(regOpenVPNConfigPath).ToString();
                } else
                {
                    key.SetValue(regOpenVPNConfigPath, netFieldUser.OpenVPNConfigPath);
                }
            }
            // Only API prefix, user name and password decide the result; e.g. after a save with
            // RememberPassword off the stored password is empty, it loads back empty, and this
            // returns false.
            if(netFieldUser.ApiPrefix.Length > 0 && netFieldUser.UserName.Length > 0 && netFieldUser.UserPassword.Length > 0)
            {
                return true;
            }
            return false;
        }

        

        public static void SaveUserData(Models.NetFieldUser netFieldUser)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPrefix))
            {
                key.SetValue(regApi, netFieldUser.ApiPrefix);
                key.SetValue(regUser, netFieldUser.UserName);
                // When the password is not remembered, an empty string overwrites any earlier
                // stored ciphertext instead of leaving it in the key.
                if (netFieldUser.RememberPassword == true)
                {
                    key.SetValue(regPassword, EncryptPassword(netFieldUser.UserPassword));
                } else
                {
                    key.SetValue(regPassword, "");
                }
                
                key.SetValue(regRememberPassword, Convert.ToInt32(netFieldUser.RememberPassword));
                key.SetValue(regOpenVPNConfigPath, netFieldUser.OpenVPNConfigPath);
            }
        }

        private static String EncryptPassword(string str)
        {
            //the assemblyname serves as entropy parameter
            byte[] entropy = System.Text.Encoding.ASCII.GetBytes(Assembly.GetExecutingAssembly().FullName);
            // CurrentUser scope ties the data to this Windows user.
            return Convert.ToBase64String(ProtectedData.Protect( Encoding.UTF8.GetBytes(str), entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Expects Base64 DPAPI output from EncryptPassword; the two catch paths decide between
        /// giving no password and treating the input as a plain password.
        /// </summary>
        public static String DecryptPassword(string str)
        {
            try {
                byte[] entropy = System.Text.Encoding.ASCII.GetBytes(Assembly.GetExecutingAssembly().FullName);
                return Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(
                        Convert.FromBase64String(str),
                        entropy,
                        DataProtectionScope.CurrentUser));
            } catch (CryptographicException)
            {
                // Ciphertext that cannot be decrypted, e.g. after the assembly version used as
                // entropy changed, gives no password and stays stored as it is.
                return "";
            } catch
            {
                // Any other failure, such as a FormatException from text that is not Base64,
                // treats str as a plain password: it is encrypted and written back so the next
                // load decrypts it normally, and is returned unchanged.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPrefix))
                {
                    key.SetValue(regPassword, EncryptPassword(str));
                }
                return str;
            }
        }
    }
}
