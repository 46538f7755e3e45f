/*
 * Builds Windows package identity strings. The package family name comes from the kernel32
 * PackageFamilyNameFromId call. The app user model id joins a family name and an application id
 * with "!", and the package full name splices a version and architecture into a family name. A
 * failed native call surfaces as null, which GetPackageFullName passes through.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace pram
{
    public static class WindowsAppModel
    {
        /// <summary>
        /// Field order and sizes must match the native PACKAGE_ID structure, because it is
        /// marshalled sequentially with 4-byte packing; only name and publisher are filled in here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        private class PACKAGE_ID
        {
            public uint reserved;
            public uint processorArchitecture;
            public UInt64 version;
            [MarshalAs(UnmanagedType.LPWStr)] public string name;
            [MarshalAs(UnmanagedType.LPWStr)] public string publisher;
            [MarshalAs(UnmanagedType.LPWStr)] public string resourceId;
            [MarshalAs(UnmanagedType.LPWStr)] public string publisherId;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = true)]
        [SupportedOSPlatform("windows")]
        static extern uint PackageFamilyNameFromId([In] PACKAGE_ID packageId,
            [In, Out] ref uint packageFamilyNameLength, StringBuilder? packageFamilyName);

        [SupportedOSPlatform("windows")]
        public static string? GetPackageFamilyName(string identityName, string publisher)
        {
            var pId = new PACKAGE_ID() {name = identityName, publisher = publisher};
            uint familyNameLength = 0;

            // First query the length by passing null as the buffer argument
            if (PackageFamilyNameFromId(pId, ref familyNameLength, null) !=
                122) // ERROR_INSUFFICIENT_BUFFER = 122
                return null;

            // The capacity comes from the length that the first call wrote back.
            var sb = new StringBuilder((int) familyNameLength);
            if (PackageFamilyNameFromId(pId, ref familyNameLength, sb) != 0)
                return null;

            return sb.ToString();
        }

        public static string GetAUMID(string packageFamilyName, string applicationId)
            => $"{packageFamilyName}!{applicationId}";

        [SupportedOSPlatform("windows")]
        public static string? GetPackageFullName(string identityName, string publisher, string version,
            string processorArchitecture)
            => GetPackageFullName(GetPackageFamilyName(identityName, publisher), version, processorArchitecture);

        public static string? GetPackageFullName(string? packageFamilyName, string version, string processorArchitecture)
        {
            // A failed family-name lookup gives null, and so does this.
            if (packageFamilyName == null)
                return null;
            var parts = packageFamilyName.Split('_');
            return $"{parts[0]}_{version}_{processorArchitecture}__{parts[1]}";
        }
    }
}
