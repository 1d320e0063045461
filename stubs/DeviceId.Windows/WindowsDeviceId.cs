// Stand-in for the DeviceId.Windows package, which is not served here. It is written from its one
// caller, LicenseHelper.GetDeviceId (PSTReader.Common/src/CertificateHelper.cs):
//     new DeviceIdBuilder().OnWindows(windows => windows.AddWindowsDeviceId()).ToString()
// On Windows it adds the machine's Windows device id (HKLM\SOFTWARE\Microsoft\SQMClient, MachineId);
// elsewhere OnWindows adds nothing.
using System;
using DeviceId.Components;
using Microsoft.Win32;

namespace DeviceId
{
    /// <summary>
    /// Adds Windows-only components to a DeviceIdBuilder.
    /// </summary>
    public class WindowsDeviceIdBuilder
    {
        public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder)
        {
            BaseBuilder = baseBuilder;
        }

        public DeviceIdBuilder BaseBuilder { get; }
    }

    public static class WindowsDeviceIdBuilderExtensions
    {
        /// <summary>
        /// Runs the configuration only on Windows.
        /// </summary>
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder,
            Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
        {
            if (OperatingSystem.IsWindows())
            {
                windowsBuilderConfiguration(new WindowsDeviceIdBuilder(builder));
            }
            return builder;
        }

        /// <summary>
        /// Adds the Windows device id (the SQM client's MachineId).
        /// </summary>
        public static WindowsDeviceIdBuilder AddWindowsDeviceId(this WindowsDeviceIdBuilder builder)
        {
            if (OperatingSystem.IsWindows())
            {
                string? machineId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\SQMClient", "MachineId", null)
                    as string;
                var component = new DeviceIdComponent(machineId ?? string.Empty);
                builder.BaseBuilder.AddComponent("WindowsDeviceId", component);
            }
            return builder;
        }
    }
}
