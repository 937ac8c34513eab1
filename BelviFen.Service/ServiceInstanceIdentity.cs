namespace BelviFen.Service;

/// <summary>
/// Identifies this run of the service (a new InstanceId on every start) and the folder that holds
/// its state.
/// </summary>
public sealed record ServiceInstanceIdentity(Guid InstanceId, string ProgramDataRoot);
