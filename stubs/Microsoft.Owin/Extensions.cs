// Stands in for Microsoft.Owin.Extensions (not served): the pipeline stages of the OWIN integrated pipeline,
// which AuthConfig imports.
namespace Microsoft.Owin.Extensions
{
    public enum PipelineStage
    {
        Authenticate = 0,
        PostAuthenticate = 1,
        Authorize = 2,
        PostAuthorize = 3,
        ResolveCache = 4,
        PostResolveCache = 5,
        MapHandler = 6,
        PostMapHandler = 7,
        AcquireState = 8,
        PostAcquireState = 9,
        PreHandlerExecute = 10
    }
}
