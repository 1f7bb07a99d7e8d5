using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using OtpNet;

namespace ObnoNex
{
    class GALVOTIX
    {
        // The provider's COM class; the logon screen finds it under ProvidersKey.
        private const string CLSID = "{a7b04f1b-2926-42f5-97d0-65ccfe433b43}";
        private const string ProvidersKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\Credential Providers\\";

        // The provider's two DLLs in the Windows system folder, which the logon screen loads.
        private const string ProviderFile = "galvotixCredentialProvider.dll";
        private const string CoreFile = "galvotixCore.dll";

        // The machine key from InitCore, null until then and after ReleaseCryptoKey.
        private string? machineKey;

        /// <summary>
        /// A new random id for one registration, stored as DeviceID.
        /// </summary>
        public string GenDeviceId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// length random letters and digits from a cryptographic generator.
        /// </summary>
        public string KeyGen(int length)
        {
            return RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length);
        }

        /// <summary>
        /// Base32 of the SHA-1 of data: the same data always gives the same secret, so the machine
        /// key can be derived again from DeviceID.
        /// </summary>
        public string GenSecret(string data)
        {
            return Base32Encoding.ToString(SHA1.HashData(Encoding.UTF8.GetBytes(data)));
        }

        /// <summary>
        /// Base32 of the HMAC-SHA1 of data keyed with key; Base32 is what authenticator apps read
        /// as the otpauth secret.
        /// </summary>
        public string GenSecret(string key, string data)
        {
            return Base32Encoding.ToString(HMACSHA1.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(data)));
        }

        /// <summary>
        /// The key URI that authenticator apps scan, e.g.
        /// otpauth://totp/CORP:user1%40CORP?secret=...&amp;issuer=PC1&amp;algorithm=SHA1&amp;digits=6&amp;period=30&amp;options=...
        /// The counter is given for hotp only, the period for totp.
        /// </summary>
        public string MakeOTPAuthURI(string type, string service, string account, string issuer, string secret, string algorithm, string digits, string period, string counter, string options)
        {
            string uri = "otpauth://" + type + "/" + Uri.EscapeDataString(service) + ":" + Uri.EscapeDataString(account)
                + "?secret=" + Uri.EscapeDataString(secret)
                + "&issuer=" + Uri.EscapeDataString(issuer)
                + "&algorithm=" + Uri.EscapeDataString(algorithm)
                + "&digits=" + Uri.EscapeDataString(digits);

            if (type == "hotp")
                uri += "&counter=" + Uri.EscapeDataString(counter);
            else
                uri += "&period=" + Uri.EscapeDataString(period);

            return uri + "&options=" + Uri.EscapeDataString(options);
        }

        /// <summary>
        /// RFC 6238 TOTP, or RFC 4226 HOTP from counter for "hotp", over the Base32 secret. time is
        /// the moment to check in Unix seconds (null: now), window the steps allowed either side
        /// (null: 1). An empty, wrong or non-numeric otp is refused without an exception.
        /// </summary>
        public bool VerifyOTP(string type, string secret, string algorithm, string digits, string period, string counter, string options, string? time, string? window, string otp)
        {
            OtpHashMode mode = algorithm switch
            {
                "SHA1" => OtpHashMode.Sha1,
                "SHA256" => OtpHashMode.Sha256,
                "SHA512" => OtpHashMode.Sha512,
                _ => throw new ArgumentException("Unknown algorithm: " + algorithm)
            };

            long step;

            // A TOTP code is the HOTP code of the time step.
            if (type == "hotp")
                step = long.Parse(counter);
            else if (time == null)
                step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / long.Parse(period);
            else
                step = long.Parse(time) / long.Parse(period);

            int steps = window == null ? 1 : int.Parse(window);
            Hotp hotp = new Hotp(Base32Encoding.ToBytes(secret), mode, int.Parse(digits));

            for (long i = Math.Max(0, step - steps); i <= step + steps; ++i)
            {
                if (hotp.VerifyHotp(otp, i))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the first keyLength characters of key as the machine key for GenKeyPairPEM_Ex and
        /// EncryptB64, until ReleaseCryptoKey.
        /// </summary>
        public void InitCore(string key, int keyLength)
        {
            machineKey = key.Substring(0, keyLength);
        }

        public void ReleaseCryptoKey()
        {
            machineKey = null;
        }

        /// <summary>
        /// A new RSA key pair of bits bits: priKeyPEM gets the encrypted PKCS#8 private key under
        /// passPhrase, or under the first passPhraseSize characters of the machine key where that is
        /// null; pubKeyPEM the public key. 0 on success; nonzero, the buffers left as they were,
        /// with no machine key or when a PEM is longer than its size.
        /// </summary>
        public int GenKeyPairPEM_Ex(ref string priKeyPEM, int priKeyPEMSize, ref string pubKeyPEM, int pubKeyPEMSize, uint bits, int passPhraseSize, string? passPhrase)
        {
            if (machineKey == null)
                return 1;

            using (RSA rsa = RSA.Create((int)bits))
            {
                string priKey = rsa.ExportEncryptedPkcs8PrivateKeyPem(
                    passPhrase ?? machineKey.Substring(0, passPhraseSize),
                    new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100000));
                string pubKey = rsa.ExportSubjectPublicKeyInfoPem();

                if (priKey.Length > priKeyPEMSize || pubKey.Length > pubKeyPEMSize)
                    return 2;

                priKeyPEM = priKey;
                pubKeyPEM = pubKey;
            }

            return 0;
        }

        /// <summary>
        /// The first inputLength characters, as UTF-8, encrypted with AES-CBC under the SHA-256 of
        /// the machine key (keyType 1, the only key kept here); a fresh random IV comes before the
        /// cipher text, all given as Base64 with its length. 0 on success; nonzero with no machine
        /// key, or when the result is longer than outBase64 was.
        /// </summary>
        public int EncryptB64(string input, uint inputLength, ref string outBase64, out uint outBase64Size, int keyType, int reserved)
        {
            outBase64Size = 0;

            if (keyType != 1 || machineKey == null)
                return 1;

            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(machineKey));

                byte[] iv = RandomNumberGenerator.GetBytes(16);
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(input.Substring(0, (int)inputLength)), iv);
                string result = Convert.ToBase64String(iv.Concat(cipher).ToArray());

                if (result.Length > outBase64.Length)
                    return 2;

                outBase64 = result;
                outBase64Size = (uint)result.Length;
            }

            return 0;
        }

        /// <summary>
        /// Creates, or opens for writing, the provider's key with name as its default value. False
        /// when it cannot, as when not elevated.
        /// </summary>
        public bool RegMakeKey(string clsid, string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProvidersKey + clsid))
                {
                    key.SetValue("", name);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A string value of the provider's key; "" when the key or the value is missing.
        /// </summary>
        public string RegReadKey(string name)
        {
            return ReadValue(Registry.LocalMachine, ProvidersKey + CLSID, name);
        }

        /// <summary>
        /// A value under HKEY_CLASSES_ROOT\subKey, the default value for a null name; "" when
        /// missing.
        /// </summary>
        public string RegRootReadKey(string subKey, string? name)
        {
            return ReadValue(Registry.ClassesRoot, subKey, name);
        }

        private string ReadValue(RegistryKey root, string subKey, string? name)
        {
            using (RegistryKey? key = root.OpenSubKey(subKey))
            {
                return key?.GetValue(name) as string ?? "";
            }
        }

        /// <summary>
        /// Writes a string value of the provider's key, which RegMakeKey made; false on failure.
        /// </summary>
        public bool RegWriteKey(string name, string value)
        {
            try
            {
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(ProvidersKey + CLSID, true))
                {
                    if (key == null)
                        return false;

                    key.SetValue(name, value);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Registers the COM server under HKEY_CLASSES_ROOT\CLSID, named as RegMakeKey named the
        /// provider's key, with the two DLLs' paths that IsAccountRegistered reads.
        /// </summary>
        public bool RegCreateProvider()
        {
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + CLSID))
                using (RegistryKey server = key.CreateSubKey("InprocServer32"))
                {
                    key.SetValue("", RegReadKey(""));
                    server.SetValue("", SystemFile(ProviderFile));
                    server.SetValue("galvotixCore", SystemFile(CoreFile));
                    server.SetValue("ThreadingModel", "Apartment");
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the COM server's key with its subkeys; the provider's key keeps its values.
        /// </summary>
        public bool RegDeleteProvider()
        {
            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + CLSID, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the provider DLL, and with includeCore the core DLL too, are in the system
        /// folder.
        /// </summary>
        public bool CheckSystemFiles(bool includeCore)
        {
            return File.Exists(SystemFile(ProviderFile)) && (!includeCore || File.Exists(SystemFile(CoreFile)));
        }

        private string SystemFile(string fileName)
        {
            return Path.Combine(Environment.SystemDirectory, fileName);
        }
    }
}
