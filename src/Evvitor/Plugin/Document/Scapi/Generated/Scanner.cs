using System;
using QUT.Gppg;

namespace Evvitor.Plugin.Document.Scapi.Generated
{
  [System.CodeDom.Compiler.GeneratedCode("Gardens Point Parser Generator", "1.5.2")]
  abstract class ScanBase : AbstractScanner<ValueType, LexLocation> {
    public override LexLocation yylloc { get { return (LexLocation)__yylloc; } set { __yylloc = value; } }
    LexLocation __yylloc = new LexLocation();
    protected virtual bool yywrap() { return true; }
  }

  [System.CodeDom.Compiler.GeneratedCode("Gardens Point Parser Generator", "1.5.2")]
  class ScanObj {
    public int token;
    public ValueType yylval;
    public LexLocation yylloc;

    public ScanObj(int t, ValueType val, LexLocation loc) {
      this.token = t; this.yylval = val; this.yylloc = loc;
    }
  }
}
