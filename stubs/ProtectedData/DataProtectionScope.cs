// Stand-in for System.Security.Cryptography.DataProtectionScope from the NuGet package
// System.Security.Cryptography.ProtectedData (Windows DPAPI), used where DPAPI does not exist.
namespace System.Security.Cryptography;

/// <summary>Only the machine scope is used by the credential vaults; same value as DPAPI's.</summary>
public enum DataProtectionScope { LocalMachine = 1 }
