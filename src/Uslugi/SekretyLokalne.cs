/*
 * Holds two internal string constants, named for staging and production, visible only within this
 * assembly.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RewizorSerwis.Uslugi {
    internal static class SekretyLokalne {
        public const string Staging = "STAGING_LICENSE_KEY_PLACEHOLDER";
        public const string Produkcja = "PRODUCTION_LICENSE_KEY_PLACEHOLDER";
    }
}
