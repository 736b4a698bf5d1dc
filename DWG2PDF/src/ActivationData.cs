/// <summary>
/// Holds the user info and signature strings used to activate the SDK.
/// </summary>
public sealed class ActivationData
{
    public const string userInfo = "<ACTIVATION_USER_INFO>";
    public const string userSignature = "<ACTIVATION_USER_SIGNATURE>";
}
