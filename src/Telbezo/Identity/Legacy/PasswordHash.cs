/*
 * Hashes a password with PBKDF2 over a fresh random 16-byte salt, then packs the iteration count,
 * salt and 32-byte hash into one colon-separated string.
 */
using System;
using System.Security.Cryptography;

namespace Telbezo.Identity.Legacy
{
    public static class PasswordHash
    {
        public const int Iterations = 100000;

        /// <summary>
        /// Salted PBKDF2 with SHA-256, stored as "iterations:salt:hash" (both in Base64).
        /// </summary>
        public static string CreateHash(string password)
        {
            // A new salt on every call means two equal passwords give different stored strings.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return $"{Iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
        }
    }
}
