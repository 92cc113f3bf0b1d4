/*
 * Makes the agent's directories reachable only by the service account and administrators.
 * EnsurePrivate creates the directory and hands it to the check for the current OS. On Unix, any
 * group or other permission bit counts as too broad and leads to chmod 700. On Windows, an allow
 * rule granting listing, creating, deleting or permission rights to a broad well-known group
 * replaces the DACL. Failures to change permissions are swallowed, and a second check then throws
 * InvalidDataException if the directory is still open.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ALNOLIA.HealthAgent;

/// <summary>
/// Dateisystem- und Dienstlauf­absicherung. Beide Betriebssysteme prüfen das tatsächlich Effektive
/// (ACL bzw. POSIX-Modus): Entscheidend ist, dass Zertifikat, Schlüssel, Audit- und
/// Startmarkerdateien keinem anderen Konto passen.
/// </summary>
public static class Hardening
{
    public static void EnsurePrivate(string directory)
    {
        Directory.CreateDirectory(directory);
        if (OperatingSystem.IsWindows()) EnsurePrivateWindows(directory);
        else EnsurePrivateUnix(directory);
    }

    [UnsupportedOSPlatform("windows")]
    private static void EnsurePrivateUnix(string directory)
    {
        const UnixFileMode Broad = UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute |
                                   UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute;
        // If the directory is already private it is left alone. A mode of 0755 has Broad bits set
        // (0055 overlaps), so it is changed to 0700.
        if ((File.GetUnixFileMode(directory) & Broad) == 0) return;
        // Permission errors are ignored here because the recheck below decides whether to fail.
        try { File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); }
        catch (UnauthorizedAccessException) { }
        if ((File.GetUnixFileMode(directory) & Broad) != 0)
            throw new InvalidDataException($"Der Ordner {directory} ist für andere Benutzer zugänglich (chmod 700 nötig).");
    }

    /// <summary>Nur bewusst nicht-spezifische Rechte zählen: Administratoren, der Dienstnutzer und
    /// SYSTEM behalten Vollzugriff, abgeleitete Rechte (z. B. CREATOR OWNER) ebenfalls.</summary>
    [SupportedOSPlatform("windows")]
    public static bool IsPrivateWindows(string directory)
    {
        // Only these groups count as broad; rules for individual accounts, SYSTEM or
        // Administrators never make the directory non-private.
        var broad = new[]
            { WellKnownSidType.WorldSid, WellKnownSidType.BuiltinUsersSid, WellKnownSidType.AuthenticatedUserSid,
              WellKnownSidType.InteractiveSid, WellKnownSidType.BuiltinGuestsSid, WellKnownSidType.NetworkSid,
              WellKnownSidType.AnonymousSid };
        // Both explicit and inherited rules are read, so access inherited from a parent folder
        // also counts.
        var rules = new DirectoryInfo(directory).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
        var broadSids = broad.Select(s => new SecurityIdentifier(s, null)).ToHashSet();
        // Deny rules are ignored, and an allow rule counts only if it carries one of the listed
        // rights.
        return !rules.OfType<FileSystemAccessRule>().Any(r => r.AccessControlType == AccessControlType.Allow &&
            broadSids.Contains((SecurityIdentifier)r.IdentityReference) &&
            (r.FileSystemRights & (FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                                   FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0);
    }

    [SupportedOSPlatform("windows")]
    private static void EnsurePrivateWindows(string directory)
    {
        if (IsPrivateWindows(directory)) return;
        try
        {
            using var current = WindowsIdentity.GetCurrent()!;
            var security = new DirectorySecurity();
            // Inheritance from the parent is switched off and inherited rules are dropped, so only
            // the rules added below remain.
            security.SetAccessRuleProtection(true, false);
            // Distinct avoids a duplicate rule when the service runs as SYSTEM.
            foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), current.User! }.Distinct())
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(directory).SetAccessControl(security);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or InvalidOperationException) { }
        // The directory is checked again after the attempt, because a swallowed failure or a rule
        // that survived would leave it open.
        if (!IsPrivateWindows(directory))
            throw new InvalidDataException(
                $"Der Ordner {directory} ist für alle Benutzer zugänglich und konnte nicht abgesichert werden. Setup erneut ausführen.");
    }
}
