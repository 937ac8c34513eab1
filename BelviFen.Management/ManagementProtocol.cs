/*
 * Holds the management protocol version number, currently 14.
 */
namespace BelviFen.Management;

public static class ManagementProtocol
{
    public const int CurrentVersion = 14;
}
