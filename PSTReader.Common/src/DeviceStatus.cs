/*
 * Runs the Windows `dsregcmd /status` command, reads all of its output and turns its "Name :
 * Value" lines into a DomainJoinStatus. While scanning, the four join flags are held in locals and
 * combined only after the last line into a join type and an AD-joined flag, whereas text fields go
 * straight into the status. If the process cannot be started or read, the status comes back as
 * constructed, with no field set by this method and no exception. Dispose has an empty body.
 */
using System;
using System.Diagnostics;

namespace PSTReader.Common
{
    /// <summary>
    /// Reads how this device is joined to a directory, from what `dsregcmd /status` prints on Windows.
    /// </summary>
    public class DeviceStatus : IDisposable
    {
        /// <summary>
        /// Fills a DomainJoinStatus from the "Name : Value" lines of `dsregcmd /status`;
        /// where the command cannot run (as off Windows), the status stays empty.
        /// </summary>
        public DomainJoinStatus GetDomainJoinInformation()
        {
            DomainJoinStatus status = new DomainJoinStatus();
            string output;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("dsregcmd", "/status")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using Process process = Process.Start(startInfo)!;
                // All output is read before WaitForExit, so the child cannot block on a full
                // output pipe while this thread waits for it to exit.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            catch
            {
                // Any exception ends up here, including a missing command, and the status keeps
                // whatever its constructor set.
                return status;
            }

            bool azureAdJoined = false;
            bool domainJoined = false;
            bool workplaceJoined = false;
            bool azureAdPrt = false;
            // Splitting on '\n' leaves a trailing '\r' on Windows line ends; the Trim calls below
            // remove it.
            foreach (string line in output.Split('\n'))
            {
                // Only the first colon divides name from value, so a value holding colons stays
                // whole: "TenantId : a:b" gives the name "TenantId" and the value "a:b".
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                // Only the exact uppercase "YES" counts as true. A later line with the same flag
                // name overwrites the earlier result.
                bool yes = value == "YES";
                switch (name)
                {
                    case "AzureAdJoined":
                        azureAdJoined = yes;
                        break;
                    case "DomainJoined":
                        domainJoined = yes;
                        break;
                    case "WorkplaceJoined":
                        workplaceJoined = yes;
                        break;
                    case "AzureAdPrt":
                        azureAdPrt = yes;
                        break;
                    case "Device Name":
                        // ??= assigns only while the field is still null, so when a name appears
                        // more than once the first value wins.
                        status.DeviceName ??= value;
                        break;
                    case "DeviceId":
                        status.DeviceId ??= value;
                        break;
                    case "TenantId":
                        status.TenantId ??= value;
                        break;
                    case "IdpDomain":
                        status.IdpDomain ??= value;
                        break;
                    case "JoinUserEmail":
                        status.JoinUserEmail ??= value;
                        break;
                    case "UserEmail":
                        status.UserEmail ??= value;
                        break;
                    case "NgcKeyId":
                        status.UserKeyId ??= value;
                        break;
                }
            }

            // The order of these checks decides overlaps: both AzureAdJoined and DomainJoined give
            // hybrid, and AzureAdJoined together with WorkplaceJoined gives azureADJoined, not
            // azureADRegistered.
            if (azureAdJoined && domainJoined)
            {
                status.joinType = DomainJoinStatus.JoinType.hybridAzureADJoined;
            }
            else if (azureAdJoined)
            {
                status.joinType = DomainJoinStatus.JoinType.azureADJoined;
            }
            else if (workplaceJoined)
            {
                status.joinType = DomainJoinStatus.JoinType.azureADRegistered;
            }
            else
            {
                status.joinType = DomainJoinStatus.JoinType.unknown;
            }
            // This flag depends on AzureAdPrt and DomainJoined together and not on the join type
            // chosen above, so a hybrid device without a PRT gets false.
            status.IsAdJoinedDevice = azureAdPrt && domainJoined;
            return status;
        }

        public void Dispose()
        {
        }
    }
}
