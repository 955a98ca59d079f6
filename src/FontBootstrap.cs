/*
 * Copies the font files embedded in the assembly into a per-user application folder and makes them
 * usable by this process and, where needed, by the user's session. For each pack it extracts the
 * resource and, when the family is not already installed, installs it into the per-user Windows
 * fonts folder with an HKCU registry entry. It then adds the file to the GDI font table, and after
 * all packs it posts a single font-change broadcast. Any exception in that path switches to a
 * fallback that re-extracts every file and loads it privately for this process only; failures
 * there are swallowed so start-up still continues.
 */
using System;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TexteVectorielApp
{
    public static class FontBootstrap
    {
        private static readonly string[] RequiredFamilies = { "Verdana", "JasmineUPC" };

        /// <summary>Embedded and installation names for the per-user font store and HKCU Fonts registry.</summary>
        private static readonly FontPack[] Packs =
        {
            new FontPack("Verdana", "verdana.ttf", "Verdana (TrueType)"),
            new FontPack("Verdana", "verdanab.ttf", "Verdana Bold (TrueType)"),
            new FontPack("Verdana", "verdanai.ttf", "Verdana Italic (TrueType)"),
            new FontPack("Verdana", "verdanaz.ttf", "Verdana Bold Italic (TrueType)"),
            new FontPack("JasmineUPC", "jasmineupc.ttf", "JasmineUPC (TrueType)"),
        };

        /// <summary>
        /// With flag 0 the font is added for the session; with FR_PRIVATE it is visible only to
        /// this process. The return value (count of fonts added) is ignored at every call.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string lpszFilename, uint fl, IntPtr pdv);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Fonts added with this flag are private to the process and are released when it exits.
        /// </summary>
        private const uint FR_PRIVATE = 0x10;
        /// <summary>
        /// This handle value addresses every top-level window.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        private const uint WM_FONTCHANGE = 0x001D;

        public static void EnsureBundledFonts()
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sydeno", "TexteVectoriel", "fonts");
                Directory.CreateDirectory(folder);

                // Installed state is sampled once, before any pack is handled, so that installing
                // the regular weight does not make the family look present and cause its bold and
                // italic files to be skipped.
                bool needVerdanaSystemRegistration = !IsFamilyInstalled("Verdana");
                bool needJasmineSystemRegistration = !IsFamilyInstalled("JasmineUPC");

                foreach (var pack in Packs)
                {
                    bool familyNeedsRegistration = string.Equals(pack.Family, "Verdana", StringComparison.OrdinalIgnoreCase) && needVerdanaSystemRegistration;
                    familyNeedsRegistration |= string.Equals(pack.Family, "JasmineUPC", StringComparison.OrdinalIgnoreCase) && needJasmineSystemRegistration;

                    var target = Path.Combine(folder, pack.ResourceName);
                    ExtractResource(pack.ResourceName, target);

                    // The second test only matters for a family that neither flag above covers;
                    // for the two sampled families it adds nothing.
                    if (familyNeedsRegistration || !IsFamilyInstalled(pack.Family))
                        InstallPerUser(target, pack.RegistryName);

                    // The extracted copy is added whatever the install step did, so the family is
                    // available during this run.
                    AddFontResourceEx(target, 0, IntPtr.Zero);
                }

                // One broadcast after all weights are added lets running applications refresh
                // their font lists. It is posted, not sent, so a window that does not respond
                // cannot hold up start-up.
                PostMessage(HWND_BROADCAST, WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
                // The fallback also runs after partial progress; files already extracted are
                // simply rewritten, because extraction uses FileMode.Create.
                try { LoadPrivateFallback(); } catch { }
            }
        }

        /// <summary>
        /// Skips the fonts folder and the registry entirely and loads every pack with FR_PRIVATE,
        /// so nothing outlives the process.
        /// </summary>
        private static void LoadPrivateFallback()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Sydeno", "TexteVectoriel", "fonts");
            Directory.CreateDirectory(folder);
            foreach (var pack in Packs)
            {
                var target = Path.Combine(folder, pack.ResourceName);
                ExtractResource(pack.ResourceName, target);
                AddFontResourceEx(target, FR_PRIVATE, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Scans every family in the installed collection and compares names case-insensitively. An
        /// empty collection yields false.
        /// </summary>
        private static bool IsFamilyInstalled(string familyName)
        {
            using (var installedFonts = new InstalledFontCollection())
            {
                foreach (System.Drawing.FontFamily f in installedFonts.Families)
                {
                    if (string.Equals(f.Name, familyName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The manifest resource name must match the pack's file name exactly. If no resource has
        /// that name, nothing is written and no exception is raised.
        /// </summary>
        private static void ExtractResource(string resourceName, string targetPath)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var src = asm.GetManifestResourceStream(resourceName))
            {
                if (src == null)
                    return;

                // FileMode.Create truncates any earlier copy; FileShare.Read lets others read the
                // file while it is written.
                using (var dst = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    src.CopyTo(dst);
                }
            }
        }

        /// <summary>
        /// Copies the font into the per-user fonts folder, records its absolute path under the
        /// display name in HKCU Fonts, then adds that copy to the font table.
        /// </summary>
        private static void InstallPerUser(string fontPath, string registryDisplayName)
        {
            var fontsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts");
            Directory.CreateDirectory(fontsFolder);

            var dest = Path.Combine(fontsFolder, Path.GetFileName(fontPath));
            // Overwriting lets repeated start-ups replace the file; if the copy fails, the
            // exception reaches the outer catch and the private fallback runs.
            File.Copy(fontPath, dest, overwrite: true);

            using (var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows NT\CurrentVersion\Fonts", true))
            {
                // The value is only written when a key object was returned.
                if (key != null)
                    key.SetValue(registryDisplayName, dest);
            }

            AddFontResourceEx(dest, 0, IntPtr.Zero);
        }

        /// <summary>
        /// Immutable triple that links a family name to its embedded file name and its registry
        /// display name.
        /// </summary>
        private sealed class FontPack
        {
            public readonly string Family;
            public readonly string ResourceName;
            public readonly string RegistryName;

            public FontPack(string family, string resourceName, string registryName)
            {
                Family = family;
                ResourceName = resourceName;
                RegistryName = registryName;
            }
        }
    }
}
