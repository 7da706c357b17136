/*
 * Lists four ways to verify an offer's installation, each with an explicit value.
 */
namespace OfferServiceBLL
{
    internal enum OfferInstallationVerificationType
    {
        AddRemoveProgram =0,
        Extension=1,
        File=2,
        RegistryKey=3
    }
}
