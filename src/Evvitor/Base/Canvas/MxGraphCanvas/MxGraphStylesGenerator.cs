/*
 * Builds an mxGraph style string from key/value pairs. The constructor seeds defaults of no fill,
 * no stroke and zero stroke width, and turns off editing, bending, moving, resizing and
 * ungrouping. Later AddOrUpdate calls replace entries by key, and ToStyle joins them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using mxConstants = com.mxgraph.mxConstants;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
  /// <summary>
  /// https://github.com/jgraph/mxgraph/blob/master/javascript/jsCategories.js
  /// </summary>
  internal  class MxGraphStylesGenerator
  {
    private Dictionary<string, string> _dict;
    private string _type;

    /// <summary>
    /// The type is null here, so ToStyle adds no prefix.
    /// </summary>
    public MxGraphStylesGenerator() : this(null)
    {      
    }

    public MxGraphStylesGenerator(string type)
    {
      _dict = new Dictionary<string, string>();
      _type = type;
      AddOrUpdate(mxConstants.STYLE_FILLCOLOR, mxConstants.NONE);
      AddOrUpdate(mxConstants.STYLE_STROKECOLOR, mxConstants.NONE);
      AddOrUpdate(mxConstants.STYLE_STROKEWIDTH, 0);
      AddOrUpdate("editable", 0);
      AddOrUpdate("bendable", 0);
      AddOrUpdate("movable", 0);
      AddOrUpdate("resizable", 0);
      AddOrUpdate("ungroupable", 0);
    }


    public void AddOrUpdate(string key, string value)
    {
      this._dict[key] = value;
    }
    public void AddOrUpdate(string key, int value)
    {
      this._dict[key] = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot under any current culture, so 1.5 is stored
    /// as "1.5".
    /// </summary>
    public void AddOrUpdate(string key, float value)
    {
      this._dict[key] = value.ToString(CultureInfo.InvariantCulture);
    }

    public void AddOrUpdate(string key, System.Drawing.Color color)
    {
      this._dict[key] = color.ToHtml();
    }

    public override string ToString()
    {
      return ToStyle();
    }

    public string ToStyle()
    {
      // Each entry becomes key=value, separated by semicolons. A non-blank type is put in front,
      // so "group" yields "group;" followed by the pairs.
      var style = string.Join(";", this._dict.Select(kvp => kvp.Key + "=" + kvp.Value));
      if (!string.IsNullOrWhiteSpace(this._type))
      {
        style = this._type + ";" + style;
      }
      return style;
    }
  }
}
