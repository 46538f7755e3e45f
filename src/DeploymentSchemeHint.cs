/*
 * Deployment scheme hint: the Default scheme, or the Retail one.
 */
namespace Pram
{
    public enum DeploymentSchemeHint
    {
        Default,
        Retail
    }
}
