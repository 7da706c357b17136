/*
 * Declares an empty configuration type with no fields or behaviour.
 */
namespace OfferServiceBLL.WizardFramework
{
    public class WizardConfig
    {
    }
}
