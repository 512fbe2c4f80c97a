using System;
using System.Security.Cryptography;
using System.Text;
using StreamBoss.Services;
using Serilog;

namespace StreamBoss.Services;

/// <summary>
/// Cifra y descifra campos sensibles (stream keys) con DPAPI (scope: CurrentUser).
///
/// DPAPI usa la clave del usuario del sistema operativo: un fichero JSON con campos
/// cifrados no sirve de nada si se copia a otro PC o a otra cuenta Windows.
///
/// El valor cifrado se guarda con el prefijo "dpapi:" para distinguirlo de un campo aún
/// en plano (p. ej. en migración desde una versión anterior que guardaba las keys en crudo).
/// </summary>
public static class SecretProtector
{
    private const string ProtectedPrefix = "dpapi:";

    // Una "entropía" fija (no secreta): hace falta este mismo valor al descifrar.
    // Cambiarlo invalida TODO lo cifrado con él, así que no se toca.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("StreamBoss.Settings.v1");

    public static string Protect(string? plain)
    {
        // Null and empty both become "", which Unprotect maps back to ""; neither method returns
        // null.
        if (string.IsNullOrEmpty(plain)) return "";
        try
        {
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
            return ProtectedPrefix + Convert.ToBase64String(enc);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SecretProtector: no se pudo cifrar un campo");
            // Returned without the prefix, so Unprotect's no-prefix branch hands it back unchanged
            // on the next read.
            return plain;   // fallback: lo guardamos en plano antes que perder el dato
        }
    }

    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        if (!stored.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            return stored;   // campo aún sin cifrar (migración desde versión anterior)
        try
        {
            // Malformed Base64 after the prefix throws here and lands in the catch below, giving
            // an empty string.
            var enc = Convert.FromBase64String(stored[ProtectedPrefix.Length..]);
            var dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(dec);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "SecretProtector: no se pudo descifrar un campo");
            // Callers cannot tell this from a field that was empty; the warning log is the only
            // trace.
            return "";      // no se puede leer en este PC/usuario: mejor vacío que un error de streaming
        }
    }
}
