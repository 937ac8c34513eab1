namespace BelviFen.Licensing.Client;

/// <summary>Identifies this machine to the licence server without sending raw machine ids.</summary>
public interface IDeviceFingerprintProvider
{
    string GetDeviceName();

    string GetFingerprintHash();
}
