/*
 * Mirrors the single profile row: the Base64 PBKDF2 verifier and its salt, the DPAPI-wrapped vault
 * key, and a biometrics flag that defaults to on.
 */
namespace Passwords
{
    public class UserProfile
    {
        public int Id { get; set; }
        public string MasterPasswordHash { get; set; } = string.Empty;
        public string MasterPasswordSalt { get; set; } = string.Empty;
        public string DpapiEncryptedVaultKey { get; set; } = string.Empty;
        public bool IsBiometricsEnabled { get; set; } = true;
    }
}
