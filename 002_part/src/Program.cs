/*
 * Entry point that accepts exactly one language flag, checks that the process runs as
 * administrator, and registers the pass-through driver found beside the executable. It returns 0
 * on success, 2 on bad arguments and 1 on any failure. On failure it first writes the exception to
 * a diagnostics file under the common application data folder and then shows a localized message.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Any other argument count or value returns 2 before the rights check, so no registry work
        // happens.
        if (args.Length != 1 || (args[0] != "--register-zh" && args[0] != "--register-en"))
        {
            return 2;
        }

        // The flag only picks the language of the failure message; both flags register the same
        // way.
        var chinese = args[0] == "--register-zh";
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    throw new UnauthorizedAccessException("Machine registration requires administrator rights.");
                }
            }

            // BaseDirectory is the folder of the running executable, so the client and the J2534
            // driver folders must sit beside it.
            J2534Registration.Register(AppDomain.CurrentDomain.BaseDirectory);
            return 0;
        }
        catch (Exception ex)
        {
            // The detailed diagnostic goes to a file; the localized message
            // shown below never includes paths, Windows error codes, or
            // exception text.
            try
            {
                var diagnostics = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYLENOR", "J2534");
                Directory.CreateDirectory(diagnostics);
                var errorFile = Path.Combine(diagnostics, "setup-error.txt");
                // Each failure overwrites the previous file, which starts with the UTC time in
                // round-trip format.
                File.WriteAllText(errorFile, DateTime.UtcNow.ToString("O") + Environment.NewLine + ex);
            }
            catch
            {
                // Do not mask the registry failure with a diagnostic failure.
            }
            MessageBox.Show(chinese
                ? "J2534组件设置未完成。请检查完整安装包，或将问题反馈给客服。"
                : "J2534 component setup could not be completed. Check the complete installation package or contact support.",
                "CYLENOR J2534", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
