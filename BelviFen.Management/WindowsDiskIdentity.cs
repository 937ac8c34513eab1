namespace BelviFen.Management;

/// <summary>
/// Identifies a Windows disk by number, serial, vendor, product and target IQN.
/// </summary>
public sealed record WindowsDiskIdentity(int DiskNumber, string SerialNumber, string Vendor, string Product, string TargetIqn);
