/*
 * Tests the GALVOTIX helpers against independent results: OtpNet and the published RFC vectors for
 * OTP codes, fixed hashes for secrets, and the framework's own AES and RSA for decrypting,
 * importing and signing what the class produced. The crypto tests also show the needed call order:
 * EncryptB64 and GenKeyPairPEM_Ex fail until InitCore supplies the machine key, and EncryptB64
 * fails again after ReleaseCryptoKey.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using OtpNet;
using Xunit;

namespace ObnoNex.Tests
{
    public class GALVOTIXTests
    {
        /// <summary>
        /// VerifyOTP takes its secret as Base32, so the RFC's ASCII seeds are converted first.
        /// </summary>
        private static string Base32(string ascii)
        {
            return Base32Encoding.ToString(Encoding.ASCII.GetBytes(ascii));
        }

        [Fact]
        public void RegistrationDialog_UriCarriesTheSecretThatVerifyOTPChecks()
        {
            // As DeviceRegWindow joins them.
            GALVOTIX core = new GALVOTIX();
            string secret = core.GenSecret(core.KeyGen(32), core.KeyGen(32));
            // The counter "0" is passed but must not appear in the URI, since the type is totp.
            string uri = core.MakeOTPAuthURI("totp", "CORP", "user1@CORP", "PC1", secret, "SHA1", "6", "30", "0", "GALVOTIX.Credential.Windows:id1");

            Assert.StartsWith("otpauth://totp/CORP:user1%40CORP?", uri);
            var query = HttpUtility.ParseQueryString(new Uri(uri).Query);
            Assert.Equal(secret, query["secret"]);
            Assert.Equal("PC1", query["issuer"]);
            Assert.Equal("SHA1", query["algorithm"]);
            Assert.Equal("6", query["digits"]);
            Assert.Equal("30", query["period"]);
            Assert.Null(query["counter"]);
            Assert.Equal("GALVOTIX.Credential.Windows:id1", query["options"]);

            // Uses OtpNet's defaults of SHA-1, 6 digits and 30 seconds. The code is computed and
            // checked against the current time, so the one-step window still accepts it if a step
            // boundary passes in between.
            string code = new Totp(Base32Encoding.ToBytes(query["secret"])).ComputeTotp();
            // Adding 1 modulo 1000000 always gives a different code that is still 6 digits, e.g.
            // 999999 becomes 000000.
            string wrong = ((int.Parse(code) + 1) % 1000000).ToString("D6");
            Assert.True(core.VerifyOTP("totp", secret, "SHA1", "6", "30", "0", "", null, null, code));
            Assert.False(core.VerifyOTP("totp", secret, "SHA1", "6", "30", "0", "", null, null, wrong));
            // An empty code must return false rather than throw.
            Assert.False(core.VerifyOTP("totp", secret, "SHA1", "6", "30", "0", "", null, null, ""));
        }

        [Theory]
        // RFC 6238, appendix B
        [InlineData("totp", "SHA1", "12345678901234567890", "59", "94287082")]
        [InlineData("totp", "SHA1", "12345678901234567890", "1111111109", "07081804")]
        [InlineData("totp", "SHA1", "12345678901234567890", "20000000000", "65353130")]
        [InlineData("totp", "SHA256", "12345678901234567890123456789012", "59", "46119246")]
        [InlineData("totp", "SHA256", "12345678901234567890123456789012", "1234567890", "91819424")]
        [InlineData("totp", "SHA512", "1234567890123456789012345678901234567890123456789012345678901234", "59", "90693936")]
        [InlineData("totp", "SHA512", "1234567890123456789012345678901234567890123456789012345678901234", "2000000000", "38618901")]
        // RFC 4226, appendix D: counter 1
        [InlineData("hotp", "SHA1", "12345678901234567890", null, "287082")]
        public void VerifyOTP_TakesThePublishedVectors(string type, string algorithm, string seed, string? time, string code)
        {
            // Window "0" checks only the exact step, and digits comes from the code's length: 8
            // for the RFC 6238 vectors, 6 for HOTP. For totp at time 59 the step is 59 / 30 = 1.
            // For hotp, time is null and the counter "1" is used.
            Assert.True(new GALVOTIX().VerifyOTP(type, Base32(seed), algorithm, code.Length.ToString(), "30", "1", "", time, "0", code));
        }

        [Fact]
        public void VerifyOTP_AllowsOneStepEitherSide_AndRefusesMalformedCodes()
        {
            GALVOTIX core = new GALVOTIX();
            string secret = Base32("12345678901234567890");

            // 94287082 is the code of step 1 (time 30 to 59).
            Assert.True(core.VerifyOTP("totp", secret, "SHA1", "8", "30", "0", "", "89", null, "94287082"));
            // Time 90 gives step 3, so the window covers steps 2 to 4 and misses step 1. At time
            // 89 the step is 2, whose window still reaches step 1.
            Assert.False(core.VerifyOTP("totp", secret, "SHA1", "8", "30", "0", "", "90", null, "94287082"));
            // With window 0, time 89 checks only step 2.
            Assert.False(core.VerifyOTP("totp", secret, "SHA1", "8", "30", "0", "", "89", "0", "94287082"));

            // Codes one digit short, one digit long, or containing a letter are refused at time
            // 59, where the correct code would pass.
            foreach (string typed in new[] { "9428708", "942870820", "9428708a" })
                Assert.False(core.VerifyOTP("totp", secret, "SHA1", "8", "30", "0", "", "59", null, typed));
        }

        [Fact]
        public void GenSecret_IsBase32OfSha1_OrOfHmacSha1WithKey()
        {
            GALVOTIX core = new GALVOTIX();

            // The literal expected outputs pin both overloads, so any change to the hashing or
            // encoding alters every derived secret.
            Assert.Equal("VGFG3SOQU7HXZTX7XTQWWSRRCCQPUVG2", core.GenSecret("abc"));
            Assert.Equal("J7MBNCWFO2EJ7WE3EPBLWSWWJZEGWSS3", core.GenSecret("key", "abc"));
            Assert.NotEqual(core.GenSecret("abd"), core.GenSecret("abc"));
            Assert.NotEqual(core.GenSecret("kez", "abc"), core.GenSecret("key", "abc"));
        }

        [Fact]
        public void EncryptB64_DecryptsWithTheMachineKey_AndFailsWithoutIt()
        {
            GALVOTIX core = new GALVOTIX();
            // SHA-1 gives 20 bytes, which is 160 bits, or 32 Base32 characters of 5 bits each.
            string machineKey = core.GenSecret("machine");
            string input = "otpauth://totp/CORP:user1%40CORP?secret=ABC";
            // EncryptB64 reads its capacity from the Length of outBase64, so the buffer is simply
            // a 4096-character string.
            string buffer = new string('\0', 4096);
            uint size;

            Assert.NotEqual(0, core.EncryptB64(input, (uint)input.Length, ref buffer, out size, 1, 0));

            core.InitCore(machineKey, machineKey.Length);
            // Passing a copy by ref means only first is replaced, and buffer keeps its 4096 length
            // for later calls.
            string first = buffer;
            Assert.Equal(0, core.EncryptB64(input, (uint)input.Length, ref first, out size, 1, 0));
            Assert.Equal(first.Length, (int)size);

            // The first 16 bytes are the IV and the rest is the cipher text, the layout EncryptB64
            // writes.
            byte[] data = Convert.FromBase64String(first);
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(machineKey));
                Assert.Equal(input, Encoding.UTF8.GetString(aes.DecryptCbc(data.Skip(16).ToArray(), data.Take(16).ToArray())));
            }

            // A fresh IV each time.
            string second = buffer;
            core.EncryptB64(input, (uint)input.Length, ref second, out size, 1, 0);
            Assert.NotEqual(first, second);

            // The 43-byte input pads to 48 bytes; with the 16-byte IV that makes 64 bytes, or 88
            // Base64 characters, which exceeds 16.
            string small = new string('\0', 16);
            Assert.NotEqual(0, core.EncryptB64(input, (uint)input.Length, ref small, out size, 1, 0));
            // On failure the output buffer is left untouched.
            Assert.Equal(new string('\0', 16), small);

            core.ReleaseCryptoKey();
            Assert.NotEqual(0, core.EncryptB64(input, (uint)input.Length, ref buffer, out size, 1, 0));
        }

        [Fact]
        public void GenKeyPairPEM_Ex_PublicKeyVerifiesWhatThePrivateKeySigned()
        {
            GALVOTIX core = new GALVOTIX();
            string machineKey = core.GenSecret("machine");
            string priKeyPEM = new string('\0', 4096);
            string pubKeyPEM = new string('\0', 4096);

            Assert.NotEqual(0, core.GenKeyPairPEM_Ex(ref priKeyPEM, 4096, ref pubKeyPEM, 4096, 2048, 8, null));
            // Without a machine key the call fails before writing the private-key buffer.
            Assert.Equal(new string('\0', 4096), priKeyPEM);

            core.InitCore(machineKey, machineKey.Length);
            // With passPhrase null and passPhraseSize 8, the private key is encrypted under the
            // first 8 machine-key characters.
            Assert.Equal(0, core.GenKeyPairPEM_Ex(ref priKeyPEM, 4096, ref pubKeyPEM, 4096, 2048, 8, null));

            byte[] data = Encoding.UTF8.GetBytes("device");
            using (RSA priKey = RSA.Create())
            using (RSA pubKey = RSA.Create())
            {
                priKey.ImportFromEncryptedPem(priKeyPEM, machineKey.Substring(0, 8));
                pubKey.ImportFromPem(pubKeyPEM);

                // The key size comes from the bits argument of 2048.
                Assert.Equal(2048, pubKey.KeySize);
                // A signature that verifies shows the two PEMs belong to one key pair.
                byte[] signature = priKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Assert.True(pubKey.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }
    }
}
