/*
 * HTTP methods a request can use; Alert sets RestClient.httpMethod to POST.
 */
namespace BS_Auth.Model
{
    public enum httpVerb
    {
        GET,
        POST,
        PUT,
        DELETE,
        PATCH
    }
}
