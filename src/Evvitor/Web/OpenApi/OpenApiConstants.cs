/*
 * Holds the shared INTERNAL string constant for OpenAPI-related code.
 */
namespace Evvitor.Web.OpenApi
{
    public static class OpenApiConstants
    {
        public const string INTERNAL = "SymbioworldInternalApi";
    }
}
