/*
 * Unit tests for the static password generator, the entropy and crack-time estimators, the
 * AES-style Encrypt/Decrypt pair and the separate Encrypt class. Each test calls the helpers
 * directly and checks their outputs against hand-worked values. No test shares state with another.
 */
using System;
using System.Security.Cryptography;
using Xunit;

namespace Passwords.Tests
{
    public class CryptoHelperTests
    {
        private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Lower = "abcdefghijklmnopqrstuvwxyz";
        private const string Digits = "0123456789";
        private const string Special = "!@#$%^&*()-_=+[]{}|;:,.<>?";

        [Fact]
        public void GeneratorHonoursLengthAndChosenSets()
        {
            string all = CryptoHelper.GenerateSecurePassword(4);
            Assert.Equal(4, all.Length);
            // The four sets do not overlap, so a length of 4 with every set present means exactly
            // one character from each set.
            Assert.Contains(all, Upper.Contains);
            Assert.Contains(all, Lower.Contains);
            Assert.Contains(all, Digits.Contains);
            Assert.Contains(all, Special.Contains);

            string upperDigits = CryptoHelper.GenerateSecurePassword(40, upper: true, lower: false, digits: true, special: false);
            Assert.Equal(40, upperDigits.Length);
            Assert.All(upperDigits, c => Assert.Contains(c, Upper + Digits));
            Assert.Contains(upperDigits, Upper.Contains);
            Assert.Contains(upperDigits, Digits.Contains);

            // With every set turned off, the generator is expected to fall back to lowercase
            // letters and digits rather than fail.
            string none = CryptoHelper.GenerateSecurePassword(40, false, false, false, false);
            Assert.All(none, c => Assert.Contains(c, Lower + Digits));

            Assert.Throws<ArgumentException>(() => CryptoHelper.GenerateSecurePassword(0));
        }

        [Fact]
        public void EntropyCountsThePoolOfEachCharacterClass()
        {
            Assert.Equal(0.0, CryptoHelper.CalculateEntropy(string.Empty));
            // Entropy is the length times log2 of the summed pools of the classes present. "A1"
            // uses a pool of 26+10=36. "aB3!" uses all four classes for a pool of 90, so special
            // characters count as 28.
            Assert.Equal(4 * Math.Log2(26), CryptoHelper.CalculateEntropy("abcd"), 6);
            Assert.Equal(2 * Math.Log2(36), CryptoHelper.CalculateEntropy("A1"), 6);
            Assert.Equal(4 * Math.Log2(90), CryptoHelper.CalculateEntropy("aB3!"), 6);
        }

        [Theory]
        [InlineData(0, "Instantáneo")]
        [InlineData(0.5, "Instantáneo")]
        [InlineData(30, "30 segundos")]
        [InlineData(120, "2 minutos")]
        [InlineData(7200, "2 horas")]
        [InlineData(172800, "2 días")]
        [InlineData(157680000, "5 años")]
        [InlineData(9.4608e13, "millones de años")]
        public void CrackTimeFallsInItsBand(double seconds, string expected)
        {
            // Each duration is turned into the bit count whose estimate should land in that
            // duration's band. For example, 120 seconds gives log2(2.4e12), which must read back
            // as "2 minutos".
            double bits = seconds == 0 ? 0 : Math.Log2(seconds * 2e10);
            Assert.EndsWith(expected, CryptoHelper.EstimateCrackTime(bits));
        }

        [Fact]
        public void EncryptionUsesANewIvAndOnlyItsKeyDecrypts()
        {
            byte[] key = CryptoHelper.GenerateRandomBytes(32);
            string first = CryptoHelper.Encrypt("contraseña secreta", key, out string firstIv);
            string second = CryptoHelper.Encrypt("contraseña secreta", key, out string secondIv);

            // The same plaintext and key yield different ciphertexts only because each call draws
            // a fresh IV.
            Assert.NotEqual(first, second);
            Assert.NotEqual(firstIv, secondIv);
            Assert.Equal("contraseña secreta", CryptoHelper.Decrypt(first, key, firstIv));
            Assert.Equal("contraseña secreta", CryptoHelper.Decrypt(second, key, secondIv));

            // A wrong key may either fail padding with CryptographicException or decrypt to other
            // text, so either outcome passes.
            try
            {
                Assert.NotEqual("contraseña secreta", CryptoHelper.Decrypt(first, CryptoHelper.GenerateRandomBytes(32), firstIv));
            }
            catch (CryptographicException)
            {
            }
        }

        [Fact]
        public void EncryptEncodesNamesAndDecryptGivesThemBack()
        {
            // Encrypt.encrypt takes no key or IV and gives a fixed result for a given input. The
            // second check shows that non-ASCII text survives the round trip.
            Assert.Equal("c2VydmVyMDE=", Encrypt.encrypt("server01"));
            Assert.Equal("Año-€-ü", Encrypt.Decrypt(Encrypt.encrypt("Año-€-ü")));
        }
    }
}
