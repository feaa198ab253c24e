/*
 * HTTP methods as bit flags; for example, Get | Post gives 34.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
  [System.Flags]
  public enum HttpVerbs
  {
    Delete = 1,

    Get = 2,

    Head = 4,

    Options = 8,

    Patch = 16,

    Post = 32,

    Put = 64
  }
}
