/*
 * Copies a combined value's float part and, only when its selection part resolves to a value type
 * of the context's method, a type reference built from that type; otherwise SelectionValuePart
 * stays null.
 */
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.BasicApi
{
  public class BasicCombinedValue
  {
    public BasicCombinedValue (IContext context, CombinedValue combinedValue)
    {
      FloatPart = combinedValue.FloatPart;
      if (combinedValue.SelectionValuePart != null && context.Method.ValueTypes.TryGetValue (combinedValue.SelectionValuePart, out var type))
      {
        SelectionValuePart = BasicTypeRef.FromType (context, type);
      }
    }
    public float FloatPart { get; set; }
    public BasicTypeRef SelectionValuePart { get; set; }
  }
}
