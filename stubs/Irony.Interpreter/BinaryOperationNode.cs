// Stands in for BinaryOperationNode of Irony.Interpreter (the Irony package serves Irony.dll only): the AST node
// type that the OData filter grammar (FilterParsingUtility) names for its logical expressions. That grammar
// does not set LanguageFlags.CreateAst, so Irony never creates the node; the parse tree is read directly.
namespace Irony.Interpreter.Ast
{
    public class BinaryOperationNode
    {
    }
}
