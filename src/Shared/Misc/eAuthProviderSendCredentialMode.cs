/*
 * Ways a provider's credentials are posted: JSON, multipart form, or URL-encoded form.
 */
namespace ZALVATIA.Auth.Shared.Misc
{
    public enum eAuthProviderSendCredentialMode
    {
        Json,
        Multiform,
        form_urlencode
    }
}
