using Microsoft.Win32;
using System;

namespace Pram
{
    public static class WindowsRegistry
    {
        public static T GetLocalMachineSoftwareSubKeyValue<T>(string keyPath, string valueName, T fallback = default)
        {
#pragma warning disable CA1416
            // Off Windows the fallback is returned without touching the registry.
            if (!OperatingSystem.IsWindows())
                return fallback;

            // The OS architecture is usually some variant of x86 or x64, depending on if the x32 subsystem (WOW64) for x64
            // exists. On a 64-bit OS, some software vendors may create registry entries under the SOFTWARE\WOW6432Node subkey.
            // On a 32-bit OS, they may create them directly under the SOFTWARE key. Software vendors that create registry entries
            // on a 64-bit OS exclusively under the SOFTWARE key (without a parallel entry under the SOFTWARE\WOW6432Node subkey)
            // are relying on nonstandard behavior.
            // https://docs.microsoft.com/en-us/dotnet/api/microsoft.win32.registryview
            // https://docs.microsoft.com/en-us/openspecs/windows_protocols/ms-rprn/e2437de9-c21e-4147-8e8f-4cb6e0d168e7
            var rootKey = Environment.Is64BitOperatingSystem
                ? @"SOFTWARE\WOW6432Node"
                : @"SOFTWARE";

            // keyPath is appended under the chosen root, so "Foo\Bar" on a 64-bit OS opens
            // SOFTWARE\WOW6432Node\Foo\Bar.
            using var key = Registry.LocalMachine.OpenSubKey(rootKey + @"\" + keyPath);
            // A missing key or value gives the fallback. A stored value whose type differs from T
            // throws InvalidCastException, e.g. a REG_DWORD read as string.
            return (T)(key?.GetValue(valueName) ?? fallback);
#pragma warning restore CA1416
        }

        public static T GetClassedRootKeyValue<T>(string keyPath, string valueName, T fallback = default)
        {
#pragma warning disable CA1416
            // The cross-platform nature of Bee makes this exceedingly helpful on non Windows systems.
            if (!OperatingSystem.IsWindows())
                return fallback;

            // Read as given, without the WOW6432Node root used for LocalMachine.
            using var key = Registry.ClassesRoot.OpenSubKey(keyPath);
            return (T)(key?.GetValue(valueName) ?? fallback);
#pragma warning restore CA1416
        }
    }
}
