/*
 * Builds a per-machine identifier by reading the processor ID, baseboard serial number and
 * system-disk serial number through WMI, joining them with '|' and hashing the result with SHA-256
 * into lowercase hex. The value is computed once and cached for the rest of the process. Each
 * lookup that fails or finds nothing adds an empty string, so a hash is still produced.
 */
using System.Security.Cryptography;
using System.Text;

namespace Copyra.Services;

public static class MachineFingerprint
{
    /// <summary>
    /// Never cleared, so hardware changes are only seen after the process restarts.
    /// </summary>
    private static string? _cachedFingerprint;

    public static string Get()
    {
        if (_cachedFingerprint != null)
            return _cachedFingerprint;

        var raw = new StringBuilder();
        raw.Append(GetWmiValue("Win32_Processor", "ProcessorId"));
        // Separators keep the fields apart, so "ab" + "c" and "a" + "bc" produce different hashes.
        raw.Append('|');
        raw.Append(GetWmiValue("Win32_BaseBoard", "SerialNumber"));
        raw.Append('|');
        raw.Append(GetDiskSerialNumber());

        var bytes = Encoding.UTF8.GetBytes(raw.ToString());
        var hashBytes = SHA256.HashData(bytes);
        // 32 hash bytes give a 64-character lowercase hex string.
        _cachedFingerprint = Convert.ToHexString(hashBytes).ToLowerInvariant();
        return _cachedFingerprint;
    }

    /// <summary>
    /// Returns the first non-empty trimmed value among the returned instances, or an empty string
    /// if none or if the query throws.
    /// </summary>
    private static string GetWmiValue(string wmiClass, string property)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT {property} FROM {wmiClass}");
            foreach (var obj in searcher.Get())
            {
                var val = obj[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(val))
                    return val;
            }
        }
        catch { }
        return "";
    }

    private static string GetDiskSerialNumber()
    {
        try
        {
            // Takes the drive prefix of the System folder, for example "C:" from
            // "C:\Windows\System32".
            var systemDrive = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);
            // Walks from the logical system drive to its partitions and then to the physical
            // drives that hold them, returning the first non-empty serial.
            using var logicalDisk = new System.Management.ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{systemDrive}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (var partition in logicalDisk.Get())
            {
                using var partitionSearcher = new System.Management.ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                foreach (var disk in partitionSearcher.Get())
                {
                    var serial = disk["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(serial))
                        return serial;
                }
            }
        }
        catch
        {
            // Fall back to the first disk drive that reports a serial number
            return GetWmiValue("Win32_DiskDrive", "SerialNumber");
        }
        return "";
    }
}
