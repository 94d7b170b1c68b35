/*
 * Exercises J2534Registration against a temporary folder holding a one-byte client and hand-built
 * x86 and x64 driver images. Private members such as the legacy key name, device name and driver
 * path are reached through reflection. Registry tests write keys under HKEY_LOCAL_MACHINE in the
 * 64-bit view, call Register, and compare sorted value dumps taken before and after. The backup
 * folder named in the failure message is inspected and deleted. Dispose removes both keys, the
 * PassThruSupport.04.04 parent when it is empty, and the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The setup tool (002_part) run from a folder that holds cc-prog.exe and the two drivers. Under Mono the
// two registry views are one, so a registration writes, fails its own verification and rolls back.
public class SetupTests : IDisposable
{
    // The legacy key and the vendor (the device name's first word), as the tool spells them.
    private static readonly string Legacy = Private<string>("LegacySubkey");
    /// <summary>
    /// The vendor is the device name up to its first hyphen. Keys written with it are accepted
    /// below, while a key with OTHER is refused.
    /// </summary>
    private static readonly string Vendor = Private<string>("DeviceName").Split('-')[0];
    /// <summary>
    /// A fresh GUID-named folder for each test instance, so tests do not share files.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

    public SetupTests()
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "cc-prog.exe"), new byte[1]);
        // 0x5A4D stored little-endian is MZ, and 0x014C and 0x8664 are the i386 and AMD64 machine
        // values. With offset 128 inside 1000 bytes, both drivers are valid until a test rewrites
        // one.
        WriteDriver("x86", Pe(1000, 0x5A4D, 128, 0x014C));
        WriteDriver("x64", Pe(1000, 0x5A4D, 128, 0x8664));
    }

    public void Dispose()
    {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            // With false, a key that is already absent is not an error.
            root.DeleteSubKeyTree(J2534Registration.Subkey, false);
            root.DeleteSubKeyTree(Legacy, false);
            using (var parent = root.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04"))
            {
                // The shared parent is removed only when it has no subkeys and no values left.
                if (parent != null && parent.SubKeyCount == 0 && parent.ValueCount == 0)
                {
                    root.DeleteSubKey(@"SOFTWARE\PassThruSupport.04.04", false);
                }
            }
        }
        Directory.Delete(dir, true);
    }

    private static T Private<T>(string name, params object[] args)
    {
        // Takes the first non-public static member with that name: a field is read, and anything
        // else is invoked as a method with args.
        var member = typeof(J2534Registration).GetMember(name, BindingFlags.NonPublic | BindingFlags.Static)[0];
        return (T)(member is FieldInfo ? ((FieldInfo)member).GetValue(null) : ((MethodInfo)member).Invoke(null, args));
    }

    // The driver path that the tool's private Driver builds for a folder.
    private string DriverPath(string arch)
    {
        // x86 maps to the 32-bit registry view; every other arch maps to the 64-bit one.
        return Private<string>("Driver", dir, arch == "x86" ? RegistryView.Registry32 : RegistryView.Registry64);
    }

    // A driver image: DOS signature, PE offset at 60, then "PE\0\0" and the machine field.
    private static byte[] Pe(int length, ushort dos, int peOffset, ushort machine)
    {
        var bytes = new byte[length];
        BitConverter.GetBytes(dos).CopyTo(bytes, 0);
        // Files under 64 bytes get no offset field. The signature and machine are written only if
        // their 6 bytes fit, for example 976 + 6 = 982 within 1000.
        if (length >= 64)
        {
            BitConverter.GetBytes(peOffset).CopyTo(bytes, 60);
        }
        if (peOffset >= 0 && peOffset + 6 <= length)
        {
            BitConverter.GetBytes(0x00004550u).CopyTo(bytes, peOffset);
            BitConverter.GetBytes(machine).CopyTo(bytes, peOffset + 4);
        }
        return bytes;
    }

    private void WriteDriver(string arch, byte[] bytes)
    {
        // The driver path can lie in a subfolder of dir, which has to exist before the write.
        Directory.CreateDirectory(Path.GetDirectoryName(DriverPath(arch)));
        File.WriteAllBytes(DriverPath(arch), bytes);
    }

    private static RegistryKey Create(string path)
    {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            // The created subkey is returned open, and the caller disposes it.
            return root.CreateSubKey(path);
        }
    }

    // Each value of the key as "name=kind:value", sorted; null when the key is absent.
    private static string Dump(string path)
    {
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = root.OpenSubKey(path))
        {
            return key == null ? null : string.Join(";", key.GetValueNames().OrderBy(n => n).Select(n =>
            {
                // DoNotExpandEnvironmentNames keeps %ProgramFiles% literal, so the dumps compare
                // the stored text.
                var value = key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // Multi-strings are joined with a pipe, binary values print as dashed hex such as
                // 01-FF, and other kinds use ToString.
                var text = value is string[] ? string.Join("|", (string[])value) : value is byte[] ? BitConverter.ToString((byte[])value) : value.ToString();
                return n + "=" + key.GetValueKind(n) + ":" + text;
            }));
        }
    }

    // Register must fail under Mono; returns its exception and removes the backup folder it names.
    private AggregateException RegisterFails(out string backup)
    {
        var ex = Assert.Throws<AggregateException>(() => J2534Registration.Register(dir));
        // The backup path is the text between "Recovery backup: " and the next " (", so "...
        // Recovery backup: /tmp/b (..." gives /tmp/b.
        backup = ex.Message.Split(new[] { "Recovery backup: ", " (" }, StringSplitOptions.None)[1];
        return ex;
    }

    [Fact]
    public void SetupExeReturns2OnBadArguments()
    {
        // CodeBase is a file URI; LocalPath turns it into the path passed to mono.
        var exe = new Uri(typeof(J2534Registration).Assembly.CodeBase).LocalPath;
        // No arguments, both register switches together, and a bare --register must each end with
        // exit code 2.
        foreach (var args in new[] { "", "--register-en --register-zh", "--register" })
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
            using (var process = Process.Start(info))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(2, process.ExitCode);
            }
        }
    }

    [Fact]
    public void FirstRegistrationWritesFailsVerificationAndDeletesTheNewKey()
    {
        string backup;
        var ex = RegisterFails(out backup);
        try
        {
            // Exactly one inner IOException, and the new key is absent after the rollback.
            Assert.IsType<IOException>(ex.InnerExceptions[0]);
            Assert.Single(ex.InnerExceptions);
            Assert.Null(Dump(J2534Registration.Subkey));
            // The snapshot of an absent key deletes it when imported.
            Assert.Contains(@"[-HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" + J2534Registration.Subkey.Substring(@"SOFTWARE\".Length) + "]",
                File.ReadAllText(Path.Combine(backup, "Registry32-current.reg")));
        }
        finally
        {
            Directory.Delete(backup, true);
        }
    }

    [Fact]
    public void RollbackRestoresExistingKeysWithTheirValues()
    {
        // Both keys exist beforehand with the tool's vendor. The legacy key holds six value kinds,
        // so the backup's encoding of each can be checked.
        using (var key = Create(J2534Registration.Subkey))
        {
            key.SetValue("Vendor", Vendor);
            key.SetValue("Name", "old");
            key.SetValue("CAN", 7, RegistryValueKind.DWord);
        }
        using (var key = Create(Legacy))
        {
            key.SetValue("Vendor", Vendor);
            key.SetValue("Path", @"%ProgramFiles%\a", RegistryValueKind.ExpandString);
            key.SetValue("List", new[] { "a", "b" }, RegistryValueKind.MultiString);
            key.SetValue("Bytes", new byte[] { 1, 255 }, RegistryValueKind.Binary);
            key.SetValue("Big", 5L, RegistryValueKind.QWord);
            key.SetValue("Flag", -1, RegistryValueKind.DWord);
        }
        // The dumps taken before Register are the expected state after its rollback.
        var current = Dump(J2534Registration.Subkey);
        var legacy = Dump(Legacy);
        string backup;
        RegisterFails(out backup);
        try
        {
            Assert.Equal(current, Dump(J2534Registration.Subkey));
            Assert.Equal(legacy, Dump(Legacy));
            // In the legacy backup's .reg notation, hex(2) is the expand string as UTF-16LE with a
            // trailing null, and hex(7) is each string null-ended plus a final null. hex(b) is the
            // qword as eight little-endian bytes, and -1 appears as dword ffffffff.
            var reg = File.ReadAllText(Path.Combine(backup, "Registry64-legacy.reg"));
            Assert.Contains(@"[HKEY_LOCAL_MACHINE\" + Legacy + "]", reg);
            Assert.Contains("\"Path\"=hex(2):25,00,50,00,72,00,6f,00,67,00,72,00,61,00,6d,00,46,00,69,00,6c,00,65,00,73,00,25,00,5c,00,61,00,00,00", reg);
            Assert.Contains("\"List\"=hex(7):61,00,00,00,62,00,00,00,00,00", reg);
            Assert.Contains("\"Bytes\"=hex:01,ff", reg);
            Assert.Contains("\"Big\"=hex(b):05,00,00,00,00,00,00,00", reg);
            Assert.Contains("\"Flag\"=dword:ffffffff", reg);
            Assert.Contains("\"Vendor\"=\"" + Vendor + "\"", reg);
        }
        finally
        {
            Directory.Delete(backup, true);
        }
    }

    [Theory]
    [InlineData(false, "OTHER", false)]
    [InlineData(true, null, true)]
    public void RegistrationRefusesForeignKeyOrKeyWithSubkeys(bool legacy, string vendor, bool child)
    {
        // Case one is the current key with Vendor OTHER; case two is the legacy key with the
        // tool's vendor but a child subkey.
        var path = legacy ? Legacy : J2534Registration.Subkey;
        using (var key = Create(path))
        {
            key.SetValue("Vendor", vendor ?? Vendor);
            key.SetValue("Keep", "1");
            if (child)
            {
                key.CreateSubKey("child").Dispose();
            }
        }
        var before = Dump(path);
        // The refusal leaves the key's values as they were and does not create the other key.
        Assert.Throws<InvalidOperationException>(() => J2534Registration.Register(dir));
        Assert.Equal(before, Dump(path));
        Assert.Null(Dump(path == Legacy ? J2534Registration.Subkey : Legacy));
    }

    [Theory]
    [InlineData("x86", 63, 0x5A4D, 0, 0x014C, "Invalid J2534 driver")]
    [InlineData("x86", 1000, 0x4D5A, 128, 0x014C, "Invalid J2534 driver")]
    [InlineData("x86", 1000, 0x5A4D, 63, 0x014C, "Invalid J2534 PE header")]
    [InlineData("x86", 1000, 0x5A4D, 977, 0x014C, "Invalid J2534 PE header")]
    [InlineData("x86", 1000, 0x5A4D, 976, 0x014C, null)]
    [InlineData("x86", 1000, 0x5A4D, 128, 0x8664, "J2534 driver architecture mismatch")]
    [InlineData("x64", 1000, 0x5A4D, 128, 0x014C, "J2534 driver architecture mismatch")]
    public void ValidateFilesChecksDriverHeaders(string arch, int length, int dos, int peOffset, int machine, string error)
    {
        // The expected text is the message up to its first colon, and the message must end with
        // that driver's path. Offsets 63 and 977 are refused, while 976 passes in a 1000-byte
        // file.
        WriteDriver(arch, Pe(length, (ushort)dos, peOffset, (ushort)machine));
        var ex = Record.Exception(() => J2534Registration.ValidateFiles(dir));
        Assert.Equal(error, ex == null ? null : ex.Message.Substring(0, ex.Message.IndexOf(':')));
        Assert.True(ex == null || ex.Message.EndsWith(DriverPath(arch)));
    }

    [Fact]
    public void ValidateFilesRequiresClientAndBothDrivers()
    {
        // With only the x64 driver missing, the check throws FileNotFoundException; once the
        // client is gone as well, the client's message is the one reported.
        File.Delete(DriverPath("x64"));
        Assert.Throws<FileNotFoundException>(() => J2534Registration.ValidateFiles(dir));
        File.Delete(Path.Combine(dir, "cc-prog.exe"));
        Assert.EndsWith(" client is missing.", Assert.Throws<FileNotFoundException>(() => J2534Registration.ValidateFiles(dir)).Message);
    }
}
