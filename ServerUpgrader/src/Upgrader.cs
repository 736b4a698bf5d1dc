/*
 * Reuses the server installer with its mode set to upgrade, and shows every installer step it is
 * asked about.
 */
using InstallerCommon;
using ServerInstallation;

namespace ServerUpgrader
{
    public class Upgrader : ServerInstaller
    {
        protected override InstallMode Mode => InstallMode.Upgrade;

        public override bool ShouldShow(InstallerCommon.InstallerStep step)
        {
            // Always show all steps.
            return true;
        }
    }
}
