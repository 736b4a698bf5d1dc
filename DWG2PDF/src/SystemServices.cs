/*
 * Supplies SDK system services and activates the SDK on construction.
 */
namespace DWG2PDF
{
    public class SystemServices : Teigha.Core.RxSystemServicesImpl
    {
        public SystemServices()
        {
            Teigha.Core.Globals.odActivate(ActivationData.userInfo, ActivationData.userSignature);
        }
    }
}
