/*
 * Declares a delegate that reads characters into a buffer, the token kinds and a value holding a
 * number or a string.
 */
namespace Evvitor.Plugin.Document.Scapi.Generated
{
    
public delegate int BlockReader(char [] block, int index, int number);
enum Tokens {error=46,EOF=47,RawRtf=48,ExecTag=49,
             EchoTag=50,TagEnd=51,True=52,False=53,Number=54,String=55,
             VarIdentifier=56,Identifier=57};
struct ValueType
      {
        public float Number;
        public string String;
      }
}
