/*
 * Supplies the vault's cryptographic pieces: a random password generator, an entropy estimate by
 * character class with a matching crack-time label, PBKDF2 key derivation, and AES encryption of
 * single strings. The generator draws every random choice from RandomNumberGenerator.
 * CalculateEntropy feeds EstimateCrackTime. Encrypt hands back its fresh IV through an out
 * parameter, and that IV must be stored with the ciphertext and passed unchanged to Decrypt along
 * with the same key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Passwords
{
    public static class CryptoHelper
    {
        /// <summary>
        /// Takes one character from each enabled class, fills the rest from the combined pool, then
        /// shuffles. With length 2 and all classes on, the forced picks stop after uppercase and
        /// lowercase, so neither a digit nor a special character is guaranteed.
        /// </summary>
        public static string GenerateSecurePassword(int length = 16, bool upper = true, bool lower = true, bool digits = true, bool special = true)
        {
            if (length <= 0) throw new ArgumentException("Password length must be positive");

            const string upperChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            const string lowerChars = "abcdefghijklmnopqrstuvwxyz";
            const string digitChars = "0123456789";
            const string specialChars = "!@#$%^&*()-_=+[]{}|;:,.<>?";

            StringBuilder validChars = new StringBuilder();
            if (upper) validChars.Append(upperChars);
            if (lower) validChars.Append(lowerChars);
            if (digits) validChars.Append(digitChars);
            if (special) validChars.Append(specialChars);

            // With every class switched off, the pool falls back to lowercase letters and digits.
            // No character is forced in that case, because the guarantee steps below test the
            // original flags.
            if (validChars.Length == 0)
            {
                validChars.Append(lowerChars + digitChars);
            }

            char[] pool = validChars.ToString().ToCharArray();
            char[] password = new char[length];

            // Guarantee at least one character from each active category (if length allows)
            int index = 0;
            if (upper && index < length) password[index++] = upperChars[RandomNumberGenerator.GetInt32(0, upperChars.Length)];
            if (lower && index < length) password[index++] = lowerChars[RandomNumberGenerator.GetInt32(0, lowerChars.Length)];
            if (digits && index < length) password[index++] = digitChars[RandomNumberGenerator.GetInt32(0, digitChars.Length)];
            if (special && index < length) password[index++] = specialChars[RandomNumberGenerator.GetInt32(0, specialChars.Length)];

            // Fill rest from pool
            for (; index < length; index++)
            {
                password[index] = pool[RandomNumberGenerator.GetInt32(0, pool.Length)];
            }

            // Fisher-Yates shuffle using cryptographic random
            for (int i = length - 1; i > 0; i--)
            {
                // Without the shuffle, the forced characters would always sit at the front in
                // upper, lower, digit, special order. GetInt32 excludes its upper bound, so
                // passing i + 1 lets a character stay where it is.
                int j = RandomNumberGenerator.GetInt32(0, i + 1);
                char temp = password[i];
                password[i] = password[j];
                password[j] = temp;
            }

            return new string(password);
        }

        public static double CalculateEntropy(string password)
        {
            if (string.IsNullOrEmpty(password)) return 0.0;

            bool hasUpper = false, hasLower = false, hasDigit = false, hasSpecial = false;
            foreach (char c in password)
            {
                // Each character falls into exactly one class. Anything that char does not report
                // as an upper-case letter, lower-case letter or digit counts as special, including
                // spaces and symbols outside the generator's set.
                if (char.IsUpper(c)) hasUpper = true;
                else if (char.IsLower(c)) hasLower = true;
                else if (char.IsDigit(c)) hasDigit = true;
                else hasSpecial = true;
            }

            int poolSize = 0;
            if (hasUpper) poolSize += 26;
            if (hasLower) poolSize += 26;
            if (hasDigit) poolSize += 10;
            if (hasSpecial) poolSize += 28; // Standard special chars pool size

            if (poolSize == 0) return 0.0;

            // Treats every character as drawn uniformly from the union of the classes present.
            // Example: "Abc123!!" contains all four classes, so the pool is 90 and the result is 8
            // × log2(90) ≈ 51.9 bits.
            return password.Length * Math.Log2(poolSize);
        }

        public static string EstimateCrackTime(double entropyBits)
        {
            if (entropyBits <= 0) return "Instantáneo";

            double guessesPerSecond = 1e10; // Modern high-end GPU offline attack
            double totalGuesses = Math.Pow(2, entropyBits);
            // Divides the keyspace by twice the guess rate, which is the time to search half of
            // it. For 51.9 bits: 2^51.9 ≈ 4.3e15 guesses, divided by 2e10 gives about 215,000 s,
            // which falls in the days band and prints as 2 días.
            double seconds = totalGuesses / (guessesPerSecond * 2.0);

            if (seconds < 1) return "Instantáneo";
            if (seconds < 60) return $"{seconds:F0} segundos";
            if (seconds < 3600) return $"{seconds / 60:F0} minutos";
            if (seconds < 86400) return $"{seconds / 3600:F0} horas";
            if (seconds < 31536000) return $"{seconds / 86400:F0} días";

            double years = seconds / 31536000;
            if (years < 1_000_000) return $"{years:#,0} años";
            return $"{years / 1_000_000.0:F1} millones de años";
        }

        public static byte[] GenerateRandomBytes(int length)
        {
            return RandomNumberGenerator.GetBytes(length);
        }

        /// <summary>
        /// PBKDF2 with HMAC-SHA256, 100,000 iterations and 32 bytes of output. The same password
        /// and salt always yield the same bytes, which lets the caller compare against a stored
        /// hash.
        /// </summary>
        public static byte[] DeriveKey(string password, byte[] salt)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(32);
        }

        /// <summary>
        /// Relies on the Aes defaults (CBC mode, PKCS7 padding) and generates a new random IV on
        /// each call, so encrypting the same text twice gives different ciphertexts. A 32-byte key
        /// selects AES-256.
        /// </summary>
        public static string Encrypt(string plainText, byte[] key, out string ivBase64)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            ivBase64 = Convert.ToBase64String(aes.IV);

            ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            return Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// Needs the exact key and IV that produced the ciphertext. Invalid Base64 throws
        /// FormatException, and a wrong key or IV generally fails during padding removal with a
        /// CryptographicException.
        /// </summary>
        public static string Decrypt(string cipherTextBase64, byte[] key, string ivBase64)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            aes.IV = Convert.FromBase64String(ivBase64);

            ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            byte[] cipherBytes = Convert.FromBase64String(cipherTextBase64);
            byte[] decryptedBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
