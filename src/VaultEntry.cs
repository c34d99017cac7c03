/*
 * Carries one entry between SQLite and the window. The password stays AES ciphertext with its own
 * IV, both in Base64, and a "[FAV]" prefix in Notes marks a favorite.
 */
using System;

namespace Passwords
{
    public class VaultEntry
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string EncryptedPassword { get; set; } = string.Empty;
        public string Iv { get; set; } = string.Empty;
        public string WebsiteUrl { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string Category { get; set; } = "General";
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
