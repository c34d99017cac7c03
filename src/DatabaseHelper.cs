/*
 * Keeps the vault in a SQLite file with two tables. The profile table holds one row with the
 * master-password verifier, its salt and the DPAPI-wrapped vault key; the entries table holds one
 * row per entry with its encrypted password and IV. The constructor creates missing tables and
 * adds the biometrics column, so every later call can assume the schema. Each method opens its own
 * short-lived connection and disposes it before returning, and every value goes in through a
 * parameter. Timestamps are written as round-trip "O" strings and parsed back on read.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Passwords
{
    public class DatabaseHelper
    {
        private readonly string _connectionString;

        public DatabaseHelper(string dbPath = "vault.db")
        {
            // Pooling=False means disposing a connection closes the file instead of keeping it in
            // a pool. That matters when the window copies a backup over this file during a
            // restore.
            _connectionString = $"Data Source={dbPath};Pooling=False";
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            // CREATE TABLE IF NOT EXISTS makes these statements harmless to rerun on every
            // construction, including on a file just restored from a backup.
            string[] queries = new[]
            {
                @"CREATE TABLE IF NOT EXISTS UserProfile (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    MasterPasswordHash TEXT NOT NULL,
                    MasterPasswordSalt TEXT NOT NULL,
                    DpapiEncryptedVaultKey TEXT NOT NULL
                );",
                @"CREATE TABLE IF NOT EXISTS VaultEntries (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Title TEXT NOT NULL,
                    Username TEXT,
                    EncryptedPassword TEXT NOT NULL,
                    Iv TEXT NOT NULL,
                    WebsiteUrl TEXT,
                    Notes TEXT,
                    Category TEXT,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL
                );"
            };

            foreach (var sql in queries)
            {
                using var command = new SqliteCommand(sql, connection);
                command.ExecuteNonQuery();
            }

            // Safe schema migration: add IsBiometricsEnabled if missing
            try
            {
                // SQLite has no ADD COLUMN IF NOT EXISTS, so the statement is simply attempted.
                // When the column already exists it throws, and the catch discards that error
                // along with any other. Rows that exist when the column is added get 1, meaning
                // biometrics on.
                using var alterCommand = new SqliteCommand("ALTER TABLE UserProfile ADD COLUMN IsBiometricsEnabled INTEGER DEFAULT 1;", connection);
                alterCommand.ExecuteNonQuery();
            }
            catch
            {
                // Column already exists
            }
        }

        /// <summary>
        /// Returns only the first profile row, or null when the table is empty; the window uses
        /// that null to choose between setup and login.
        /// </summary>
        public UserProfile? GetProfile()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = new SqliteCommand(
                "SELECT Id, MasterPasswordHash, MasterPasswordSalt, DpapiEncryptedVaultKey, IsBiometricsEnabled FROM UserProfile LIMIT 1",
                connection);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                // The ordinal lookup guards the read, and a NULL in the column falls back to true,
                // matching the model's default. SQLite stores integers as 64-bit values, hence
                // GetInt64.
                int bioOrd = -1;
                try { bioOrd = reader.GetOrdinal("IsBiometricsEnabled"); } catch { }

                return new UserProfile
                {
                    Id = reader.GetInt32(0),
                    MasterPasswordHash = reader.GetString(1),
                    MasterPasswordSalt = reader.GetString(2),
                    DpapiEncryptedVaultKey = reader.GetString(3),
                    IsBiometricsEnabled = bioOrd != -1 && !reader.IsDBNull(bioOrd) ? reader.GetInt64(bioOrd) != 0 : true
                };
            }
            return null;
        }

        /// <summary>
        /// Inserts a new row. The generated Id is not read back, so a caller that needs it must
        /// call GetProfile afterwards.
        /// </summary>
        public void SaveProfile(UserProfile profile)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = new SqliteCommand(
                "INSERT INTO UserProfile (MasterPasswordHash, MasterPasswordSalt, DpapiEncryptedVaultKey, IsBiometricsEnabled) VALUES (@Hash, @Salt, @VaultKey, @Bio)",
                connection);
            command.Parameters.AddWithValue("@Hash", profile.MasterPasswordHash);
            command.Parameters.AddWithValue("@Salt", profile.MasterPasswordSalt);
            command.Parameters.AddWithValue("@VaultKey", profile.DpapiEncryptedVaultKey);
            command.Parameters.AddWithValue("@Bio", profile.IsBiometricsEnabled ? 1 : 0);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes only the biometrics flag; the hash, salt and wrapped key keep their stored
        /// values. An Id that matches no row changes nothing and raises no error.
        /// </summary>
        public void UpdateProfile(UserProfile profile)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = new SqliteCommand(
                "UPDATE UserProfile SET IsBiometricsEnabled = @Bio WHERE Id = @Id",
                connection);
            command.Parameters.AddWithValue("@Bio", profile.IsBiometricsEnabled ? 1 : 0);
            command.Parameters.AddWithValue("@Id", profile.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Loads every entry sorted by title, ignoring ASCII case through the NOCASE collation.
        /// Each call builds new objects, so callers never get back the instances they passed to
        /// AddEntry or UpdateEntry.
        /// </summary>
        public List<VaultEntry> GetEntries()
        {
            var entries = new List<VaultEntry>();
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = new SqliteCommand(
                "SELECT Id, Title, Username, EncryptedPassword, Iv, WebsiteUrl, Notes, Category, CreatedAt, UpdatedAt FROM VaultEntries ORDER BY Title COLLATE NOCASE ASC",
                connection);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                entries.Add(new VaultEntry
                {
                    Id = reader.GetInt32(0),
                    Title = reader.GetString(1),
                    Username = reader.GetString(2),
                    EncryptedPassword = reader.GetString(3),
                    Iv = reader.GetString(4),
                    WebsiteUrl = reader.GetString(5),
                    Notes = reader.GetString(6),
                    Category = reader.GetString(7),
                    CreatedAt = DateTime.Parse(reader.GetString(8)),
                    UpdatedAt = DateTime.Parse(reader.GetString(9))
                });
            }
            return entries;
        }

        /// <summary>
        /// Stores both timestamps exactly as the caller supplies them, formatted with "O" so they
        /// round-trip through DateTime.Parse in GetEntries.
        /// </summary>
        public void AddEntry(VaultEntry entry)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = new SqliteCommand(
                "INSERT INTO VaultEntries (Title, Username, EncryptedPassword, Iv, WebsiteUrl, Notes, Category, CreatedAt, UpdatedAt) VALUES (@Title, @User, @Pass, @Iv, @Url, @Notes, @Cat, @Created, @Updated)",
                connection);
            command.Parameters.AddWithValue("@Title", entry.Title);
            command.Parameters.AddWithValue("@User", entry.Username);
            command.Parameters.AddWithValue("@Pass", entry.EncryptedPassword);
            command.Parameters.AddWithValue("@Iv", entry.Iv);
            command.Parameters.AddWithValue("@Url", entry.WebsiteUrl);
            command.Parameters.AddWithValue("@Notes", entry.Notes);
            command.Parameters.AddWithValue("@Cat", entry.Category);
            command.Parameters.AddWithValue("@Created", entry.CreatedAt.ToString("O"));
            command.Parameters.AddWithValue("@Updated", entry.UpdatedAt.ToString("O"));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Overwrites every editable column of the row matching entry.Id and stamps UpdatedAt with
        /// the current UTC time, ignoring entry.UpdatedAt. CreatedAt is never changed here.
        /// </summary>
        public void UpdateEntry(VaultEntry entry)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = new SqliteCommand(
                "UPDATE VaultEntries SET Title = @Title, Username = @User, EncryptedPassword = @Pass, Iv = @Iv, WebsiteUrl = @Url, Notes = @Notes, Category = @Cat, UpdatedAt = @Updated WHERE Id = @Id",
                connection);
            command.Parameters.AddWithValue("@Title", entry.Title);
            command.Parameters.AddWithValue("@User", entry.Username);
            command.Parameters.AddWithValue("@Pass", entry.EncryptedPassword);
            command.Parameters.AddWithValue("@Iv", entry.Iv);
            command.Parameters.AddWithValue("@Url", entry.WebsiteUrl);
            command.Parameters.AddWithValue("@Notes", entry.Notes);
            command.Parameters.AddWithValue("@Cat", entry.Category);
            command.Parameters.AddWithValue("@Updated", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("@Id", entry.Id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deleting an Id that no longer exists affects no rows and does not throw.
        /// </summary>
        public void DeleteEntry(int id)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = new SqliteCommand("DELETE FROM VaultEntries WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);
            command.ExecuteNonQuery();
        }
    }
}
