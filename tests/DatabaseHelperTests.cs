/*
 * Integration tests that run DatabaseHelper against a real SQLite file. They cover creating and
 * checking a vault profile, entry add/list/update/delete with encrypted passwords, and the Windows
 * Hello flag, including its default when an older schema lacks the column. Each test gets its own
 * temporary file path, which Dispose removes afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Passwords.Tests
{
    public class DatabaseHelperTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps tests from reading each other's vault file, even when
        /// they run in parallel.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"vault_test_{Guid.NewGuid()}.db");

        public void Dispose()
        {
            File.Delete(_path);
        }

        [Fact]
        public void CreatedVaultUnlocksWithItsMasterPasswordOnly()
        {
            var db = new DatabaseHelper(_path);
            // A freshly created file holds no profile, so GetProfile returns null before
            // SaveProfile is called.
            Assert.Null(db.GetProfile());

            byte[] salt = CryptoHelper.GenerateRandomBytes(16);
            db.SaveProfile(new UserProfile
            {
                MasterPasswordHash = Convert.ToBase64String(CryptoHelper.DeriveKey("maestra123", salt)),
                MasterPasswordSalt = Convert.ToBase64String(salt),
                DpapiEncryptedVaultKey = "clave-protegida",
                IsBiometricsEnabled = false
            });

            var profile = db.GetProfile()!;
            Assert.Equal("clave-protegida", profile.DpapiEncryptedVaultKey);
            Assert.False(profile.IsBiometricsEnabled);
            byte[] storedSalt = Convert.FromBase64String(profile.MasterPasswordSalt);
            // The stored hash is only the Base64 of the derived key. Checking a password means
            // re-deriving with the stored salt and comparing: "maestra123" matches, while
            // "maestra124" does not.
            Assert.Equal(profile.MasterPasswordHash, Convert.ToBase64String(CryptoHelper.DeriveKey("maestra123", storedSalt)));
            Assert.NotEqual(profile.MasterPasswordHash, Convert.ToBase64String(CryptoHelper.DeriveKey("maestra124", storedSalt)));
        }

        [Fact]
        public void EntriesAreAddedListedUpdatedAndDeleted()
        {
            var db = new DatabaseHelper(_path);
            byte[] key = CryptoHelper.GenerateRandomBytes(32);
            foreach (var (title, pass) in new[] { ("Zeta", "clave-z"), ("alfa", "clave-a"), ("Beta", "clave-b") })
            {
                string encrypted = CryptoHelper.Encrypt(pass, key, out string iv);
                db.AddEntry(new VaultEntry { Title = title, Username = "ana", EncryptedPassword = encrypted, Iv = iv, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            }

            var entries = db.GetEntries();
            // Titles come back in case-insensitive order. Ordinal order would instead put "Beta"
            // and "Zeta" ahead of "alfa".
            Assert.Equal(new[] { "alfa", "Beta", "Zeta" }, entries.Select(e => e.Title));
            Assert.Equal(new[] { "clave-a", "clave-b", "clave-z" }, entries.Select(e => CryptoHelper.Decrypt(e.EncryptedPassword, key, e.Iv)));

            var beta = entries[1];
            beta.Title = "Banco";
            beta.Category = "Tarjeta";
            beta.Notes = "[FAV]pin";
            db.UpdateEntry(beta);
            // Entries[2] is "Zeta", so after deleting it only "alfa" and the renamed "Beta"
            // remain.
            db.DeleteEntry(entries[2].Id);

            var after = db.GetEntries();
            Assert.Equal(new[] { "alfa", "Banco" }, after.Select(e => e.Title));
            Assert.Equal("Tarjeta", after[1].Category);
            Assert.Equal("[FAV]pin", after[1].Notes);
            // UpdateEntry changed the title, category and notes, yet the stored ciphertext and IV
            // still decrypt with the original key.
            Assert.Equal("clave-b", CryptoHelper.Decrypt(after[1].EncryptedPassword, key, after[1].Iv));
        }

        [Fact]
        public void WindowsHelloSettingSurvivesReopening()
        {
            var db = new DatabaseHelper(_path);
            db.SaveProfile(new UserProfile { MasterPasswordHash = "h", MasterPasswordSalt = "s", DpapiEncryptedVaultKey = "k" });
            var profile = db.GetProfile()!;
            // IsBiometricsEnabled was never set before saving, yet it reads back true.
            Assert.True(profile.IsBiometricsEnabled);

            profile.IsBiometricsEnabled = false;
            db.UpdateProfile(profile);

            // A second DatabaseHelper on the same file proves the flag was persisted rather than
            // cached in memory.
            Assert.False(new DatabaseHelper(_path).GetProfile()!.IsBiometricsEnabled);
        }

        [Fact]
        public void OlderVaultWithoutBiometricsColumnOpensWithWindowsHelloOn()
        {
            // Pooling is off so closing the connection releases the file and Dispose can delete
            // it.
            using (var connection = new SqliteConnection($"Data Source={_path};Pooling=False"))
            {
                connection.Open();
                // This builds the older UserProfile layout without a biometrics column.
                // DatabaseHelper must open it and report Windows Hello as enabled.
                using var command = new SqliteCommand(
                    "CREATE TABLE UserProfile (Id INTEGER PRIMARY KEY AUTOINCREMENT, MasterPasswordHash TEXT NOT NULL, MasterPasswordSalt TEXT NOT NULL, DpapiEncryptedVaultKey TEXT NOT NULL);" +
                    "INSERT INTO UserProfile (MasterPasswordHash, MasterPasswordSalt, DpapiEncryptedVaultKey) VALUES (@Hash, @Salt, @Key);",
                    connection);
                command.Parameters.AddWithValue("@Hash", "h");
                command.Parameters.AddWithValue("@Salt", "s");
                command.Parameters.AddWithValue("@Key", "k");
                command.ExecuteNonQuery();
            }

            var profile = new DatabaseHelper(_path).GetProfile()!;
            Assert.Equal("h", profile.MasterPasswordHash);
            Assert.True(profile.IsBiometricsEnabled);
        }
    }
}
