/*
 * Status and policy enumerations shared by management code: provider availability, authentication
 * kind, mobility policy, operation state and folder inspection results.
 */
namespace BelviFen.Management;

public enum ProviderProductStatus { Available, Experimental, Blocked }
public enum ProviderAuthenticationKind { DeveloperAccessToken, OAuthPkce }
public enum ProviderMobilityPolicy { LocalOnly, PortableExclusiveLease, InstallationBoundRecoveryFork }
public enum ManagementOperationState { Running, Completed, AwaitingUser, Failed, Canceled }
public enum FolderInspectionKind { Empty, ExistingDisk, InvalidNonEmpty }
