/*
 * Choice between a fresh install and an upgrade; DatabaseRecoveryModeStep defaults to Install.
 */
namespace ServerInstallation
{
    public enum InstallMode
    {
        Install,
		Upgrade
    }
}
