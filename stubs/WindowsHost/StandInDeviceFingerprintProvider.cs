// Stand-in for the Windows registry MachineGuid behind the licence fingerprint
// (WindowsDeviceFingerprintProvider). The service registers it when it does not run on Windows; it
// hashes this machine's id from /etc/machine-id the same way the Windows class hashes MachineGuid.
using System.Security.Cryptography;
using System.Text;
using BelviFen.Licensing.Client;

namespace BelviFen.Service;

public sealed class StandInDeviceFingerprintProvider(string machineIdPath = "/etc/machine-id") : IDeviceFingerprintProvider
{
    public string GetFingerprintHash()
    {
        var machineId = System.IO.File.Exists(machineIdPath) ? System.IO.File.ReadAllText(machineIdPath).Trim() : null;
        if (string.IsNullOrWhiteSpace(machineId))
            throw new InvalidOperationException($"Identyfikator maszyny ({machineIdPath}) nie jest dostępny.");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "BelviFen:device:v1:" + machineId))).ToLowerInvariant();
    }

    public string GetDeviceName() => Environment.MachineName;
}
