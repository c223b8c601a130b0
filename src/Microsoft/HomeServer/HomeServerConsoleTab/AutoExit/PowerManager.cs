/*
 * Reports which system power states the machine supports. The constructor fills a capabilities
 * struct once through the PowrProf GetPwrCapabilities call, and each query method reads flags from
 * that snapshot, so answers do not change for the object's lifetime. The private struct mirrors
 * the native SYSTEM_POWER_CAPABILITIES record field by field, so its field order and marshalling
 * attributes decide which byte each flag is read from.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    public class PowerManager
    {
        #region Public methods
        public PowerManager()
        {
            GetPwrCapabilities(ref m_PowerCapabilities);
        }

        public bool IsHibernationSupported()
        {
            // Hibernation counts as supported when the S4 flag is set or when a hiberfil.sys file
            // exists at the root of drive C, so an existing file gives true even with the flag
            // false.
            if (m_PowerCapabilities.SystemS4
                || File.Exists(@"c:\hiberfil.sys"))
            {
                return true;
            }

            return false;
        }

        public bool IsHybridSleepSupported()
        { 
            return m_PowerCapabilities.FastSystemS4;
        }

        public bool IsSleepSupported()
        {
            // Any one of the sleeping states S1, S2 or S3 counts as sleep support.
            if (m_PowerCapabilities.SystemS1
                || m_PowerCapabilities.SystemS2
                || m_PowerCapabilities.SystemS3)
            {
                return true;
            }

            return false;
        }

        public bool IsSoftOffSupported()
        {
            return m_PowerCapabilities.SystemS5;
        }
        #endregion

        #region Private members

        /// <summary>
        /// The instance's only state, filled by the constructor and read by every query method.
        /// </summary>
        private SYSTEM_POWER_CAPABILITIES m_PowerCapabilities = new SYSTEM_POWER_CAPABILITIES();

        [DllImport("PowrProf.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetPwrCapabilities(ref SYSTEM_POWER_CAPABILITIES powercaps);

        /// <summary>
        /// Members take implicit values 0 to 7 in declaration order; the wake fields at the end of
        /// the capabilities struct are marshalled as these enum values, so reordering the members
        /// changes how those fields are read.
        /// </summary>
        private enum SYSTEM_POWER_STATE
        {
            PowerSystemUnspecified,
            PowerSystemWorking,
            PowerSystemSleeping1,
            PowerSystemSleeping2,
            PowerSystemSleeping3,
            PowerSystemHibernate,
            PowerSystemShutdown,
            PowerSystemMaximum
        }

        struct BATTERY_REPORTING_SCALE
        {
            public UInt32 Granularity;
            public UInt32 Capacity;
        }

        /// <summary>
        /// Booleans are marshalled as single bytes and the spare and battery arrays have fixed
        /// sizes, so the managed layout lines up with the native record; adding, removing or
        /// reordering a field shifts every field after it.
        /// </summary>
        private struct SYSTEM_POWER_CAPABILITIES
        {
            [MarshalAs(UnmanagedType.U1)] public Boolean PowerButtonPresent;
            [MarshalAs(UnmanagedType.U1)] public Boolean SleepButtonPresent;
            [MarshalAs(UnmanagedType.U1)] public Boolean LidPresent;
            [MarshalAs(UnmanagedType.U1)] public Boolean SystemS1;
            [MarshalAs(UnmanagedType.U1)] public Boolean SystemS2;
            [MarshalAs(UnmanagedType.U1)] public Boolean SystemS3;
            [MarshalAs(UnmanagedType.U1)] public Boolean SystemS4;
            [MarshalAs(UnmanagedType.U1)] public Boolean SystemS5;
            [MarshalAs(UnmanagedType.U1)] public Boolean HiberFilePresent;
            [MarshalAs(UnmanagedType.U1)] public Boolean FullWake;
            [MarshalAs(UnmanagedType.U1)] public Boolean VideoDimPresent;
            [MarshalAs(UnmanagedType.U1)] public Boolean ApmPresent;
            [MarshalAs(UnmanagedType.U1)] public Boolean UpsPresent;
            [MarshalAs(UnmanagedType.U1)] public Boolean ThermalControl;
            [MarshalAs(UnmanagedType.U1)] public Boolean ProcessorThrottle;
            public Byte ProcessorMinThrottle;
            public Byte ProcessorMaxThrottle;
            [MarshalAs(UnmanagedType.U1)] public Boolean FastSystemS4;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public Byte[] spare2;
            [MarshalAs(UnmanagedType.U1)] public Boolean DiskSpinDown;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] spare3;
            [MarshalAs(UnmanagedType.U1)] public Boolean SystemBatteriesPresent;
            [MarshalAs(UnmanagedType.U1)] public Boolean BatteriesAreShortTerm;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public BATTERY_REPORTING_SCALE[] BatteryScale;
            public SYSTEM_POWER_STATE AcOnLineWake;
            public SYSTEM_POWER_STATE SoftLidWake;
            public SYSTEM_POWER_STATE RtcWake;
            public SYSTEM_POWER_STATE MinDeviceWakeState;
            public SYSTEM_POWER_STATE DefaultLowLatencyWake;
        }

        #endregion
    }
}
