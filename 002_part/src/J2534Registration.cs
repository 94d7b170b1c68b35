/*
 * Registers one pass-through device under HKLM in every registry view the OS has, and retires a
 * legacy entry with rollback. Register validates the driver files and returns early when IsCurrent
 * already matches. Otherwise it snapshots both keys per view, writes them out as .reg files,
 * writes the new values, deletes the legacy key and verifies with IsCurrent again. Any failure
 * restores the changed snapshots in reverse order and rethrows all errors together. Read,
 * IsCurrent and Register must agree on the paths built by Driver and on the views from Views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

internal static class J2534Registration
{
    /// <summary>
    /// Key written in each view; Backup names a snapshot -current.reg only when its path equals
    /// this one.
    /// </summary>
    internal const string Subkey = @"SOFTWARE\PassThruSupport.04.04\CYLENOR-J2534";
    private const string LegacySubkey = @"SOFTWARE\PassThruSupport.04.04\CYLENOR ISO14230 Development";
    private const string DeviceName = "CYLENOR-J2534";
    /// <summary>
    /// Order matters: the first four entries are written and checked as 1 and the last two as 0, so
    /// CAN is 1 and J1850PWM is 0.
    /// </summary>
    private static readonly string[] Protocols = { "CAN", "ISO15765", "ISO9141", "ISO14230", "J1850PWM", "J1850VPW" };

    /// <summary>
    /// Raw data read without expanding environment names, plus its kind, so Restore and Encode can
    /// write it back unchanged.
    /// </summary>
    private sealed class SavedValue
    {
        internal object Value;
        internal RegistryValueKind Kind;
    }
    /// <summary>
    /// Exists false means the key was absent and Values stays empty; Children holds the subkey
    /// count used to refuse keys that have subkeys.
    /// </summary>
    private sealed class SavedKey
    {
        internal RegistryView View;
        internal string Path;
        internal bool Exists;
        internal int Children;
        internal readonly Dictionary<string, SavedValue> Values = new Dictionary<string, SavedValue>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On a 64-bit OS both views are handled, 32-bit first; on a 32-bit OS only the 32-bit view
    /// exists.
    /// </summary>
    private static RegistryView[] Views()
    {
        return Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry32, RegistryView.Registry64 }
            : new[] { RegistryView.Registry32 };
    }

    /// <summary>
    /// Each view gets its own driver build: the 32-bit view maps to J2534\x86, every other view to
    /// J2534\x64.
    /// </summary>
    private static string Driver(string directory, RegistryView view)
    {
        return Path.Combine(directory, "J2534", view == RegistryView.Registry32 ? "x86" : "x64", "cylenor_j2534.dll");
    }

    /// <summary>
    /// Throws on the first problem: a missing client, a missing or unreadable driver (File.Open
    /// throws), or a driver whose header does not fit the view.
    /// </summary>
    internal static void ValidateFiles(string directory)
    {
        if (!File.Exists(Path.Combine(directory, "cc-prog.exe")))
        {
            throw new FileNotFoundException("CYLENOR client is missing.");
        }
        foreach (var view in Views())
        {
            var path = Driver(directory, view);
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new BinaryReader(stream))
            {
                // The file must hold at least the 64-byte DOS header and start with the DOS
                // signature.
                if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
                {
                    throw new InvalidDataException("Invalid J2534 driver: " + path);
                }
                // Offset 60 of the DOS header holds the file offset of the PE header.
                stream.Position = 60;
                int peOffset = reader.ReadInt32();
                // The bound keeps the PE signature and the machine field inside the file; in a
                // 1000-byte file any offset above 976 is rejected.
                if (peOffset < 64 || peOffset > stream.Length - 24)
                {
                    throw new InvalidDataException("Invalid J2534 PE header: " + path);
                }
                stream.Position = peOffset;
                // The 32-bit view expects the x86 machine value and the 64-bit view the x64 one,
                // so a driver in the wrong folder is refused.
                ushort expected = view == RegistryView.Registry32 ? (ushort)0x014C : (ushort)0x8664;
                if (reader.ReadUInt32() != 0x00004550u || reader.ReadUInt16() != expected)
                {
                    throw new InvalidDataException("J2534 driver architecture mismatch: " + path);
                }
            }
        }
    }

    /// <summary>
    /// Defaults to the current key; a missing key yields Exists false with no values rather than an
    /// exception.
    /// </summary>
    private static SavedKey Read(RegistryView view, string path = Subkey)
    {
        var result = new SavedKey { View = view, Path = path };
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (var key = root.OpenSubKey(path))
        {
            if (key == null)
            {
                return result;
            }
            result.Exists = true;
            // Only the count is kept; subkey contents are never read or backed up.
            result.Children = key.SubKeyCount;
            foreach (var name in key.GetValueNames())
            {
                result.Values.Add(name, new SavedValue
                {
                    Value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames),
                    Kind = key.GetValueKind(name),
                });
            }
        }
        return result;
    }

    /// <summary>
    /// True only when the value exists, is REG_SZ and equals the text ignoring case; an
    /// ExpandString or a missing value counts as a mismatch.
    /// </summary>
    private static bool StringMatches(SavedKey saved, string name, string value)
    {
        SavedValue actual;
        return saved.Values.TryGetValue(name, out actual)
            && actual.Kind == RegistryValueKind.String
            && string.Equals(actual.Value as string, value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false if any view still has the legacy key or differs from the expected values.
    /// Extra values in the current key do not count against it.
    /// </summary>
    internal static bool IsCurrent(string directory)
    {
        directory = Path.GetFullPath(directory);
        foreach (var view in Views())
        {
            // A legacy key in any view is enough to force re-registration, so that the key gets
            // deleted.
            var legacy = Read(view, LegacySubkey);
            if (legacy.Exists)
            {
                return false;
            }
            var current = Read(view);
            if (!StringMatches(current, "Vendor", "CYLENOR")
                || !StringMatches(current, "Name", DeviceName)
                || !StringMatches(current, "FunctionLibrary", Driver(directory, view))
                || !StringMatches(current, "ConfigApplication", Path.Combine(directory, "cc-prog.exe")))
            {
                return false;
            }
            // Each protocol must be a DWORD holding what Register writes: 1 for indices 0 to 3 and
            // 0 for 4 and 5.
            for (int i = 0; i < Protocols.Length; i++)
            {
                SavedValue actual;
                if (!current.Values.TryGetValue(Protocols[i], out actual)
                    || actual.Kind != RegistryValueKind.DWord
                    || !(actual.Value is int)
                    || (int)actual.Value != (i < 4 ? 1 : 0))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Backslashes are escaped before quotes, as .reg string syntax needs; C:\a becomes "C:\\a".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
    /// <summary>
    /// BitConverter gives "0A-FF"; this turns it into "0a,ff" for .reg hex lists.
    /// </summary>
    private static string Hex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace('-', ',').ToLowerInvariant();
    }

    private static string Encode(SavedValue value)
    {
        switch (value.Kind)
        {
            case RegistryValueKind.String:
                return Quote((string)value.Value);
            case RegistryValueKind.DWord:
                // The int is cast to uint so negative values print as eight hex digits; -1 becomes
                // dword:ffffffff.
                return "dword:" + ((uint)(int)value.Value).ToString("x8", CultureInfo.InvariantCulture);
            case RegistryValueKind.QWord:
                return "hex(b):" + Hex(BitConverter.GetBytes((long)value.Value));
            case RegistryValueKind.ExpandString:
                // Strings are stored as UTF-16LE bytes with their terminating nulls; for a
                // multi-string, "a" and "b" encode as a\0b\0\0.
                return "hex(2):" + Hex(Encoding.Unicode.GetBytes((string)value.Value + "\0"));
            case RegistryValueKind.MultiString:
                return "hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Join("\0", (string[])value.Value) + "\0\0"));
            case RegistryValueKind.Binary:
                return "hex:" + Hex((byte[])value.Value);
            case RegistryValueKind.None:
                return "hex(0):" + Hex((byte[])value.Value);
            // Any other kind stops the backup, and since backups run before any write,
            // registration aborts with nothing changed.
            default:
                throw new InvalidDataException("Unsupported registry backup value kind.");
        }
    }

    /// <summary>
    /// For an absent key the header starts with a minus, so importing the file deletes the key
    /// again.
    /// </summary>
    private static void Backup(string folder, SavedKey saved)
    {
        var path = saved.Path;
        if (Environment.Is64BitOperatingSystem && saved.View == RegistryView.Registry32)
        {
            // On a 64-bit OS, paths in the 32-bit view are written under WOW6432Node, so
            // SOFTWARE\X becomes SOFTWARE\WOW6432Node\X.
            path = @"SOFTWARE\WOW6432Node\" + path.Substring(@"SOFTWARE\".Length);
        }
        var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n\r\n");
        sb.Append('[').Append(saved.Exists ? "" : "-").Append("HKEY_LOCAL_MACHINE\\").Append(path).Append("]\r\n");
        foreach (var entry in saved.Values)
        {
            // The unnamed default value is written as @.
            sb.Append(entry.Key.Length == 0 ? "@" : Quote(entry.Key)).Append('=').Append(Encode(entry.Value)).Append("\r\n");
        }
        // Names such as Registry64-current.reg or Registry32-legacy.reg keep the up to four files
        // from colliding.
        var file = Path.Combine(folder, saved.View.ToString() + (saved.Path == Subkey ? "-current.reg" : "-legacy.reg"));
        File.WriteAllText(file, sb.ToString(), Encoding.Unicode);
    }

    /// <summary>
    /// Deletes the key if it was absent; otherwise it removes values added since the snapshot and
    /// rewrites the saved ones. Subkeys are not touched.
    /// </summary>
    private static void Restore(SavedKey saved)
    {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, saved.View))
        {
            if (!saved.Exists)
            {
                // With throwOnMissing false, a key that is already absent is accepted.
                root.DeleteSubKey(saved.Path, false);
                return;
            }
            using (var key = root.CreateSubKey(saved.Path))
            {
                // Values missing from the snapshot are removed before the saved ones are
                // rewritten, so the key ends up holding exactly the snapshot values.
                foreach (var name in key.GetValueNames())
                {
                    if (!saved.Values.ContainsKey(name))
                    {
                        key.DeleteValue(name, false);
                    }
                }
                foreach (var entry in saved.Values)
                {
                    key.SetValue(entry.Key, entry.Value.Value, entry.Value.Kind);
                }
            }
        }
    }

    /// <summary>
    /// A second run with the same directory passes validation and returns at the IsCurrent check,
    /// without creating a backup.
    /// </summary>
    internal static void Register(string directory)
    {
        directory = Path.GetFullPath(directory);
        ValidateFiles(directory);
        if (IsCurrent(directory))
        {
            return;
        }
        // Holds two snapshots per view, current then legacy; all of them are read and checked
        // before anything is written.
        var initial = new List<SavedKey>();
        foreach (var view in Views())
        {
            foreach (var path in new[] { Subkey, LegacySubkey })
            {
                var saved = Read(view, path);
                if (saved.Exists)
                {
                    // Never touch an unrelated application. Both the current
                    // key and the legacy key must have no subkeys and carry
                    // the expected vendor value.
                    if (saved.Children != 0 || !StringMatches(saved, "Vendor", "CYLENOR"))
                    {
                        throw new InvalidOperationException("The dedicated registration key has unexpected contents or belongs to another vendor.");
                    }
                }
                // Absent keys are kept too, so their backup and restore delete whatever
                // registration creates.
                initial.Add(saved);
            }
        }
        // The timestamp plus a GUID gives each run its own folder, even for runs within the same
        // tick.
        var backupDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CYLENOR", "J2534", "registration-backups",
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backupDirectory);
        foreach (var saved in initial)
        {
            Backup(backupDirectory, saved);
        }

        // Each key is recorded before its write, so a write that fails midway is still restored;
        // keys never touched are left out.
        var changed = new List<SavedKey>();
        try
        {
            // Create the current key first, then retire the legacy key and
            // verify the result; any failure restores the saved keys.
            foreach (var saved in initial)
            {
                if (saved.Path != Subkey)
                {
                    continue;
                }
                changed.Add(saved);
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, saved.View))
                using (var key = root.CreateSubKey(Subkey))
                {
                    key.SetValue("Name", DeviceName, RegistryValueKind.String);
                    key.SetValue("Vendor", "CYLENOR", RegistryValueKind.String);
                    key.SetValue("FunctionLibrary", Driver(directory, saved.View), RegistryValueKind.String);
                    key.SetValue("ConfigApplication", Path.Combine(directory, "cc-prog.exe"), RegistryValueKind.String);
                    for (int i = 0; i < Protocols.Length; i++)
                    {
                        key.SetValue(Protocols[i], i < 4 ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
            }
            // Only legacy keys that existed are deleted and recorded; absent ones are skipped.
            foreach (var saved in initial)
            {
                if (saved.Path != LegacySubkey || !saved.Exists)
                {
                    continue;
                }
                changed.Add(saved);
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, saved.View))
                {
                    // Intentionally delete only the exact legacy key path; a
                    // tree copy or move could affect an unrelated application.
                    root.DeleteSubKey(LegacySubkey, false);
                }
            }
            // Re-reads every view, so a write that did not take effect still triggers rollback.
            if (!IsCurrent(directory))
            {
                throw new IOException("J2534 registration verification failed.");
            }
        }
        catch (Exception first)
        {
            var failures = new List<Exception> { first };
            // Undoes in reverse, so legacy keys are re-created before the current keys are reset.
            changed.Reverse();
            foreach (var saved in changed)
            {
                try
                {
                    Restore(saved);
                }
                catch (Exception rollback)
                {
                    failures.Add(rollback);
                }
            }
            // The message carries the backup folder; Program writes it only to its diagnostics
            // file, never to the dialog.
            throw new AggregateException("J2534 setup failed. Recovery backup: " + backupDirectory, failures);
        }
    }
}
