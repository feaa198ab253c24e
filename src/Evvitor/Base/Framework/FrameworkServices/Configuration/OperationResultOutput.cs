/*
 * Four output modes for an operation result; Volatile is zero and so is the default.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public enum OperationResultOutput
    {
        Volatile,
        Permanent,
        Dialog,
        Inline
    }
}
