/*
 * Builds a readable Windows product name, a home-edition flag, a four-part version number and the
 * service pack text from native version and system data. Construction runs _GetVersion once. It
 * fills an OSVERSIONINFOEX through GetVersionEx and reads the processor architecture from
 * GetNativeSystemInfo. It then narrows the name by major version, minor version, suite mask,
 * product type, architecture and, on 6.x, the GetProductInfo product code. The results land in
 * four backing fields that the properties expose; nothing recomputes them, so a value written
 * through a setter stays until a new instance is made.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// All properties are filled once by the constructor. The setters let callers overwrite them.
    /// </summary>
    public class WindowsVersion
    {
        /// <summary>
        /// Each new instance queries the operating system again, so creating one per check repeats
        /// all the native calls.
        /// </summary>
        public WindowsVersion()
        {
            _GetVersion();
        }

        /// <summary>
        /// Starts false by default and is reset to false inside _GetVersion before any branch can
        /// set it.
        /// </summary>
        private bool isHomeEdition;
        public bool IsHomeEdition
        {
            get { return isHomeEdition; }
            set { isHomeEdition = value; }
        }

        /// <summary>
        /// The initializer runs before the constructor body, so this text survives on NT systems
        /// whose major version is not 4, 5 or 6, and on 5.x minor versions other than 0, 1 and 2.
        /// </summary>
        private string versionString = "Unknown Windows";
        public string VersionString
        {
            get { return versionString; }
            set { versionString = value; }
        }

        /// <summary>
        /// Null until _GetVersion runs; afterwards it holds major, minor and build from the native
        /// structure plus a revision taken from a separate source.
        /// </summary>
        private System.Version versionNumber;
        public System.Version VersionNumber
        {
            get { return versionNumber; }
            set { versionNumber = value; }
        }
        /// <summary>
        /// Copied as is from szCSDVersion with no parsing, so it holds whatever service pack text
        /// the system reports.
        /// </summary>
        private string servicePack;
        public string ServicePack
        {
            get { return servicePack; }
            set { servicePack = value; }
        }

        /// <summary>
        /// The version structure must be filled before the name logic reads its fields, and
        /// versionNumber and servicePack are set only after all name branches, from the same
        /// structure.
        /// </summary>
        private void _GetVersion()
        {
            // Both structures start zeroed, so any field the native calls leave untouched reads as
            // zero in the tests below.
            NativeMethods.OSVERSIONINFOEX osVersionInfo = new NativeMethods.OSVERSIONINFOEX();
            // GetNativeSystemInfo reports the machine's real architecture even to a 32-bit process
            // on 64-bit Windows, which the AMD64 and IA64 tests below rely on.
            NativeMethods.SYSTEM_INFO sysInfo = new NativeMethods.SYSTEM_INFO();

            // Try calling GetVersionEx using the OSVERSIONINFOEX structure.
            // If that fails, try using the OSVERSIONINFO structure.

            osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(osVersionInfo);
            // GetVersionEx returns nonzero on success, so an int result of zero marks failure; the
            // size field set just above tells the call which structure layout it was handed.
            int boolResult =
               NativeMethods.GetVersionEx(ref osVersionInfo);
            // Only the first call's result is checked; the fallback call's result is ignored and
            // the code carries on with whatever the structure then holds.
            if (boolResult == 0)
            {
                osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFO));
                // After this fallback the extended fields stay zero, so suite mask and product
                // type tests match nothing.
                NativeMethods.GetVersionEx(ref osVersionInfo);
            }


            // Call GetNativeSystemInfo
            NativeMethods.GetNativeSystemInfo(ref sysInfo);


            // Only XP Home and the Home Premium, Home Basic and Starter products set this to true.
            isHomeEdition = false;
            // Only the NT family is handled. Anything else keeps "Unknown Windows".
            switch (osVersionInfo.dwPlatformId)
            {
                // Test for the Windows NT product family.
                case NativeMethods.VER_PLATFORM_WIN32_NT:

                    // Test for the specific product family.
                    if (osVersionInfo.dwMajorVersion == 4)
                    {
                        // NT 4 is named here; a product type that is neither workstation nor
                        // server leaves the bare "WindowsNT 4.0".
                        versionString = "WindowsNT 4.0";
                        if (osVersionInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                        {
                            versionString += " Workstation";
                        }
                        else if (osVersionInfo.wProductType == NativeMethods.VER_NT_SERVER)
                        {
                            versionString += " Server";
                        }
                    }

                    // Test for specific product on Windows NT 5.x

                    if (osVersionInfo.dwMajorVersion == 5)
                    {
                        // Each major-version test is a separate if, so only the one matching
                        // dwMajorVersion changes the text; a minor version with no case leaves
                        // versionString as it was.
                        switch (osVersionInfo.dwMinorVersion)
                        {
                            case 0:
                                // Example: a server whose suite mask has only the enterprise bit
                                // gives "Windows 2000 Advanced Server"; a workstation with neither
                                // bit gives "Windows 2000 Professional".
                                versionString = "Windows 2000";
                                // Several suite bits can be set at once. Datacenter is tested
                                // before Enterprise, so Datacenter wins.
                                if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_DATACENTER) == NativeMethods.VER_SUITE_DATACENTER)
                                {
                                    versionString += " Datacenter Server";
                                }
                                else if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_ENTERPRISE) == NativeMethods.VER_SUITE_ENTERPRISE)
                                {
                                    versionString += " Advanced Server";
                                }
                                else if (osVersionInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                                {
                                    versionString += " Professional";
                                }
                                else
                                {
                                    versionString += " Server";
                                }
                                break;
                            case 1:
                                versionString = "Windows XP";
                                // The personal suite bit alone decides between Home Edition and
                                // Professional, and XP Home is the only path before 6.x that sets
                                // isHomeEdition.
                                if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_PERSONAL) == NativeMethods.VER_SUITE_PERSONAL)
                                {
                                    versionString += " Home Edition";
                                    isHomeEdition = true;
                                }
                                else
                                {
                                    versionString += " Professional";
                                }
                                break;
                            // Minor version 2 covers Server 2003, its R2, Storage Server and XP
                            // Professional x64. Storage Server and Blade are matched on the whole
                            // mask, so any extra suite bit makes them fall through.
                            case 2:
                            
                                // The R2 metric is tested first, so an R2 system never takes the
                                // Storage Server or XP x64 names even when those tests would also
                                // match.
                                if (NativeMethods.GetSystemMetrics(NativeMethods.SM_SERVERR2) != 0)
                                {
                                    // Prefixes ending in ", " let an edition suffix follow
                                    // directly, for example "Windows Server 2003, Enterprise x64
                                    // Edition" on an AMD64 server with the enterprise bit.
                                    versionString = "Windows Server 2003 R2, ";
                                }
                                else if (osVersionInfo.wSuiteMask == NativeMethods.VER_SUITE_STORAGE_SERVER)
                                {
                                    versionString = "Windows Storage Server 2003";
                                }
                                else if (osVersionInfo.wProductType == NativeMethods.VER_NT_WORKSTATION &&
                                   sysInfo.wProcessorArchitecture == NativeMethods.PROCESSOR_ARCHITECTURE_AMD64)
                                {
                                    // This name needs both a workstation product type and an AMD64
                                    // processor; the workstation test below then skips every
                                    // edition suffix, so this is the final text.
                                    versionString = "Windows XP Professional x64 Edition";
                                }
                                else
                                {
                                    versionString = "Windows Server 2003, ";
                                }
                                // Workstation product types stop here with only the prefix; every
                                // edition suffix below applies only to non-workstation product
                                // types.
                                if (osVersionInfo.wProductType != NativeMethods.VER_NT_WORKSTATION)
                                {
                                    // On Itanium only Datacenter and Enterprise get a suffix; a
                                    // suite mask with neither bit adds nothing to the prefix.
                                    if (sysInfo.wProcessorArchitecture == NativeMethods.PROCESSOR_ARCHITECTURE_IA64)
                                    {
                                        if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_DATACENTER) == NativeMethods.VER_SUITE_DATACENTER)
                                        {
                                            versionString += "Datacenter Edition for Itanium-based Systems";
                                        }
                                        else if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_ENTERPRISE) == NativeMethods.VER_SUITE_ENTERPRISE)
                                        {
                                            versionString += "Enterprise Edition for Itanium-based Systems";
                                        }
                                    }
                                    else if (sysInfo.wProcessorArchitecture == NativeMethods.PROCESSOR_ARCHITECTURE_AMD64)
                                    {
                                        // On AMD64 servers a mask with neither the datacenter nor
                                        // the enterprise bit falls through to Standard x64
                                        // Edition.
                                        if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_DATACENTER) == NativeMethods.VER_SUITE_DATACENTER)
                                        {
                                            versionString += "Datacenter x64 Edition";
                                        }
                                        else if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_ENTERPRISE) == NativeMethods.VER_SUITE_ENTERPRISE)
                                        {
                                            versionString += "Enterprise x64 Edition";
                                        }
                                        else
                                        {
                                            versionString += "Standard x64 Edition";
                                        }
                                    }
                                    else
                                    {
                                        // On 32-bit servers the name is rebuilt here, replacing
                                        // the prefix chosen above.
                                        versionString = "Windows Server 2003";

                                        if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_DATACENTER) == NativeMethods.VER_SUITE_DATACENTER)
                                        {
                                            versionString += " Datacenter Edition";
                                        }
                                        else if ((osVersionInfo.wSuiteMask & NativeMethods.VER_SUITE_ENTERPRISE) == NativeMethods.VER_SUITE_ENTERPRISE)
                                        {
                                            versionString += " Enterprise Edition";
                                        }
                                        else if (osVersionInfo.wSuiteMask == NativeMethods.VER_SUITE_BLADE)
                                        {
                                            // Web Edition needs the suite mask to equal the blade
                                            // value exactly, unlike the bit tests above it, so a
                                            // mask with any extra bit gives Standard Edition.
                                            versionString += " Web Edition";
                                        }
                                        else
                                        {
                                            versionString += " Standard Edition";
                                        }
                                    }
                                }
                                break;
                        }
                    }

                    // Test for specific product on Windows NT 6.x
                    if (osVersionInfo.dwMajorVersion == 6)
                    {
                        // Only minor versions 0 and 1 are named. Other 6.x minors keep the earlier
                        // text and still get the edition appended.
                        switch (osVersionInfo.dwMinorVersion)
                        {
                            case 0:
                                // Any product type other than workstation gives the server name
                                // here, and the same rule applies for minor version 1 below.
                                versionString = osVersionInfo.wProductType == NativeMethods.VER_NT_WORKSTATION ? "Windows Vista" : "Windows Server 2008";
                                break;
                            case 1:
                                versionString = osVersionInfo.wProductType == NativeMethods.VER_NT_WORKSTATION ? "Windows 7" : "Windows Server 2008 R2";
                                break;
                        }

                        // The out value is read only when GetProductInfo returns true; on false
                        // both the edition switch and the bitness suffix are skipped and the text
                        // stays as set above.
                        uint programInfo = 0;
                        // GetProductInfo exists only from Vista on, so it is called only in the
                        // 6.x branch.
                        if (NativeMethods.GetProductInfo(osVersionInfo.dwMajorVersion, osVersionInfo.dwMinorVersion, osVersionInfo.wServicePackMajor, osVersionInfo.wServicePackMinor, out programInfo))
                        {
                            // The product code picks one suffix; several codes share text, such as
                            // the client and server enterprise codes both appending " Enterprise
                            // Edition".
                            switch (programInfo)
                            {
                                case NativeMethods.PRODUCT_ENTERPRISE:
                                    versionString += " Enterprise Edition";
                                    break;
                                case NativeMethods.PRODUCT_ULTIMATE:
                                    versionString += " Ultimate Edition";
                                    break;
                                case NativeMethods.PRODUCT_BUSINESS:
                                    versionString += " Business Edition";
                                    break;
                                // These three product codes, together with XP Home, are the only
                                // cases that turn isHomeEdition on.
                                case NativeMethods.PRODUCT_HOME_PREMIUM:
                                    versionString += " Home Premium Edition";
                                    isHomeEdition = true;
                                    break;
                                case NativeMethods.PRODUCT_HOME_BASIC:
                                    versionString += " Home Basic Edition";
                                    isHomeEdition = true;
                                    break;
                                case NativeMethods.PRODUCT_STARTER:
                                    versionString += " Starter Edition";
                                    isHomeEdition = true;
                                    break;
                                case NativeMethods.PRODUCT_CLUSTER_SERVER:
                                    versionString += " Cluster Server Edition";
                                    break;
                                case NativeMethods.PRODUCT_DATACENTER_SERVER:
                                    versionString += " Datacenter Edition";
                                    break;
                                case NativeMethods.PRODUCT_DATACENTER_SERVER_CORE:
                                    versionString += " Datacenter Edition (core installation)";
                                    break;
                                case NativeMethods.PRODUCT_ENTERPRISE_SERVER:
                                    versionString += " Enterprise Edition";
                                    break;
                                case NativeMethods.PRODUCT_ENTERPRISE_SERVER_CORE:
                                    versionString += " Enterprise Edition (core installation)";
                                    break;
                                case NativeMethods.PRODUCT_ENTERPRISE_SERVER_IA64:
                                    versionString += " Enterprise Edition for Itanium-based Systems";
                                    break;
                                case NativeMethods.PRODUCT_SMALLBUSINESS_SERVER:
                                    versionString += " Small Business Server";
                                    break;
                                case NativeMethods.PRODUCT_SMALLBUSINESS_SERVER_PREMIUM:
                                    versionString += " Small Business Server Premium Edition";
                                    break;
                                case NativeMethods.PRODUCT_STANDARD_SERVER:
                                    versionString += " Standard Edition";
                                    break;
                                case NativeMethods.PRODUCT_STANDARD_SERVER_CORE:
                                    versionString += " Standard Edition (core installation)";
                                    break;
                                case NativeMethods.PRODUCT_WEB_SERVER:
                                    versionString += " Web Server Edition";
                                    break;
                                // A code not listed still gets a suffix, so a Windows 7 system
                                // with an unlisted code on AMD64 reads "Windows 7 Unknown,
                                // 64-bit".
                                default:
                                    versionString += " Unknown";
                                    break;
                            }
                            // The bitness suffix is added only when GetProductInfo succeeded.
                            // Other architectures add nothing.
                            if (sysInfo.wProcessorArchitecture == NativeMethods.PROCESSOR_ARCHITECTURE_AMD64)
                            {
                                // Example: Windows 7 with the ultimate product code on AMD64
                                // becomes "Windows 7 Ultimate Edition, 64-bit".
                                versionString += ", 64-bit";
                            }
                            else if (sysInfo.wProcessorArchitecture == NativeMethods.PROCESSOR_ARCHITECTURE_INTEL)
                            {
                                versionString += ", 32-bit";
                            }
                        }
                    }
                    // Ends the NT case; the version number and service pack below are set
                    // whichever platform was reported.
                    break;
            }

            // OSVERSIONINFOEX has no revision field, so the revision comes from
            // Environment.OSVersion.
            versionNumber = new Version(osVersionInfo.dwMajorVersion, osVersionInfo.dwMinorVersion, osVersionInfo.dwBuildNumber, Environment.OSVersion.Version.Revision);
            // szCSDVersion is empty when no service pack is installed.
            servicePack = osVersionInfo.szCSDVersion;
        }

    }
}
