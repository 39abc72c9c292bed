/*
 * Persists user settings as JSON in a config file under Globals.AppConfigPath, and encrypts the
 * stored user details with AES. Both SetSetting and GetSetting first create the file with a
 * default Path of the user's Pictures folder if it is missing. SetSetting then reads the file,
 * changes one field and writes the whole file back. GetSetting reads one field, and decrypts it
 * for the user details.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MibeTec.App.Win.Classes
{
    public static class Settings
    {
        /// <summary>
        /// Encodes the text as UTF-16 before encryption, so Decrypt must decode with the same
        /// encoding. The output is Base64.
        /// </summary>
        public static string Encrypt(string encryptString)
        {
            byte[] clearBytes = Encoding.Unicode.GetBytes(encryptString);
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, Encoding.UTF8.GetBytes(SaltString));
                // Key and IV both come from the same derived byte stream: the first 32 bytes
                // become the key and the next 16 the IV. Encrypt and Decrypt therefore stay
                // compatible only while they derive them in this order.
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        // Closing the CryptoStream flushes the final padded block into the memory
                        // stream before ToArray reads it.
                        cs.Close();
                    }
                    encryptString = Convert.ToBase64String(ms.ToArray());
                }
            }
            return encryptString;
        }

        /// <summary>
        /// Returns the input unchanged when it is not valid Base64 or fails to decrypt, because the
        /// exception is only logged.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            cipherText ??= "";
            try
            {
                // Puts back '+' characters that have turned into spaces, so the Base64 parse still
                // succeeds.
                cipherText = cipherText.Replace(" ", "+");
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                using (Aes encryptor = Aes.Create())
                {
                    Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, Encoding.UTF8.GetBytes(SaltString));
                    encryptor.Key = pdb.GetBytes(32);
                    encryptor.IV = pdb.GetBytes(16);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            cs.Close();
                        }
                        cipherText = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            return cipherText;
        }

        private const string EncryptionKey = "YOUR_ENCRYPTION_KEY";

        private const string SaltString = "YOUR_SALT_VALUE";
        /// <summary>
        /// Always returns true. An unknown key throws before the file is rewritten. TreeNodesFile
        /// changes nothing but still rewrites the file.
        /// </summary>
        internal static bool SetSetting(ConfigItems key, string value)

        {
            // deserialize JSON directly from a file
            JsonSerializer serializer = new JsonSerializer();

            Config? config;

            // Writes a default config first, so the read below always finds a file.
            if (!File.Exists(Globals.AppConfigPath + "\\" + Globals.ConfigFileName))
            {
                config = new Config
                { Path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) };
                JsonConvert.SerializeObject(config);
                serializer.Converters.Add(new Newtonsoft.Json.Converters.JavaScriptDateTimeConverter());
                serializer.NullValueHandling = NullValueHandling.Ignore;
                using (StreamWriter sw = new StreamWriter(Globals.AppConfigPath + "\\" + Globals.ConfigFileName))
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, config);
                }
            }

            using (StreamReader sr = new StreamReader(Globals.AppConfigPath + "\\" + Globals.ConfigFileName))
            using (JsonTextReader reader = new JsonTextReader(sr))
            {
                config = new JsonSerializer().Deserialize<Config>(reader);
                switch (key)
                {
                    case ConfigItems.EncryptedUserDetails:
                        // The plain value is encrypted here, so callers pass clear text.
                        config!.EncryptedUserDetails = Encrypt(value);
                        break;

                    case ConfigItems.Path:
                        {
                            config!.Path = value;
                            break;
                        }

                    case ConfigItems.TreeNodesFile:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(key), key, null);
                }

            }

            JsonConvert.SerializeObject(config);
            serializer.Converters.Add(new Newtonsoft.Json.Converters.JavaScriptDateTimeConverter());
            serializer.NullValueHandling = NullValueHandling.Ignore;
            // Rewrites the whole file from the deserialized object, with null properties left out.
            using (StreamWriter sw = new StreamWriter(Globals.AppConfigPath + "\\" + Globals.ConfigFileName))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                serializer.Serialize(writer, config);
            }

            return true;
        }

        /// <summary>
        /// An unknown key returns an empty string. Path can return null when the file has no path
        /// value.
        /// </summary>
        internal static string GetSetting(ConfigItems key)
        {
            string ret = "";

            // deserialize JSON directly from a file
            JsonSerializer serializer = new JsonSerializer();
            if (!File.Exists(Globals.AppConfigPath + "\\" + Globals.ConfigFileName))
            {
                Config config = new Config
                { Path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) };
                JsonConvert.SerializeObject(config);
                serializer.Converters.Add(new Newtonsoft.Json.Converters.JavaScriptDateTimeConverter());
                serializer.NullValueHandling = NullValueHandling.Ignore;
                using (StreamWriter sw = new StreamWriter(Globals.AppConfigPath + "\\" + Globals.ConfigFileName))
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, config);
                }
            }
            using (StreamReader sr = new StreamReader(Globals.AppConfigPath + "\\" + Globals.ConfigFileName))
            using (JsonTextReader reader = new JsonTextReader(sr))
            {
                Config? config = new JsonSerializer().Deserialize<Config>(reader);

                ret = key switch
                {
                    ConfigItems.Path => config?.Path,
                    ConfigItems.EncryptedUserDetails => Decrypt(config?.EncryptedUserDetails),
                    ConfigItems.TreeNodesFile => Globals.AppConfigPath,
                    _ => ret
                };
            }

            return ret;
        }
    }
}
