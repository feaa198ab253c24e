/*
 * Turns an OData-like filter string into a ViewFilter tree for a context token's facet view.
 * GetViewFilter fetches the data source's lookup of API property names, parses the string with the
 * shared EvvitorOData grammar, and hands the root node to ParseNode. ParseNode recurses through
 * and/or nodes and turns each leaf predicate into ViewAttributeFilters. A property name is first
 * mapped to the attribute keys behind it, and one filter per key is joined with Or, so a name
 * backed by several attributes matches if any of them does. The node names tested in ParseNode and
 * the NonTerminal names in the grammar must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Irony.Interpreter.Ast;
using Irony.Parsing;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Terminal = Irony.Parsing.Terminal;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  internal static class FilterParsingUtility
  {
    /// <summary>
    /// Returns the distinct attribute keys behind an API property name, or the name itself when the
    /// lookup has no entry for it. Example: a name mapped to three properties whose attributes have
    /// keys A, A and B yields {A, B}.
    /// </summary>
    private static IEnumerable<string> GetAttributeTypes(string propertyName, ILookup<string, FacetViewProperty> apiProperties)
    {
      var set = new HashSet<string>();
      if (apiProperties.Contains(propertyName))
      {
        foreach (var viewProperty in apiProperties[propertyName])
          set.Add((viewProperty.GroupItem as Base.Framework.FrameworkServices.Configuration.Attribute)?.Key ?? string.Empty);
      }
      else
        set.Add(propertyName);
      return set;
    }

    /// <summary>
    /// Walks the parse tree built by EvvitorOData. The names matched here must equal the
    /// NonTerminal names of the grammar, and any other term ends in the exception below.
    /// </summary>
    private static ViewFilter ParseNode(ParseTreeNode node, ILookup<string, FacetViewProperty> apiProperties)
    {
      switch (node.Term?.Name)
      {
        case "logical_expression":
          // Both operands are parsed before the operator is checked. Child 1 is the and/or node
          // itself because the grammar's operator wrapper is transient.
          var viewFilter1 = ParseNode(node.ChildNodes[0], apiProperties);
          var childNode = node.ChildNodes[1];
          var viewFilter2 = ParseNode(node.ChildNodes[2], apiProperties);
          switch (childNode.Term.Name)
          {
            case "logical_expression_and":
              return And.Combine(viewFilter1, viewFilter2);
            case "logical_expression_or":
              return Or.Combine(viewFilter1, viewFilter2);
            // Any other operator leaves the switch and reaches the exception at the end.
            default:
              break;
          }
          break;
        case "func_operator_contains":
          // Children are found by name instead of index because the keyword and comma tokens stay
          // in the child list; only the parentheses are dropped as punctuation. Single throws if
          // the name is missing or repeated.
          var variable = node.ChildNodes.Single(n => n.Term.Name == "variable");
          var constant = node.ChildNodes.Single(n => n.Term.Name == "constant");
          // The variable wraps one identifier token whose text is the property name; the constant
          // wraps one literal token whose Value is already typed by its terminal, e.g. an int for
          // 42 or the unquoted text for 'abc'.
          var operatorName = variable.ChildNodes.Single().Token.ValueString;
          var constantValue = constant.ChildNodes.Single().Token.Value;
          // Example: contains(Name,'x') where Name maps to keys A and B gives Or of "A contains x"
          // and "B contains x".
          return Or.Combine(GetAttributeTypes(operatorName, apiProperties).Select(x => new ViewAttributeFilter(x, constantValue, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)));
        case "func_operator_startswith":
          var variable2 = node.ChildNodes.Single(n => n.Term.Name == "variable");
          var constant2 = node.ChildNodes.Single(n => n.Term.Name == "constant");
          var operatorName2 = variable2.ChildNodes.Single().Token.ValueString;
          var constantValue2 = constant2.ChildNodes.Single().Token.Value;
          return Or.Combine(GetAttributeTypes(operatorName2, apiProperties).Select(x => new ViewAttributeFilter(x, constantValue2, ViewAttributeFilter.ViewAttributeFilterOperator.StartsWith)));
        case "func_operator_endswith":
          var variable1 = node.ChildNodes.Single(n => n.Term.Name == "variable");
          var constant1 = node.ChildNodes.Single(n => n.Term.Name == "constant");
          var operatorName1 = variable1.ChildNodes.Single().Token.ValueString;
          var constantValue1 = constant1.ChildNodes.Single().Token.Value;
          return Or.Combine(GetAttributeTypes(operatorName1, apiProperties).Select(x => new ViewAttributeFilter(x, constantValue1, ViewAttributeFilter.ViewAttributeFilterOperator.EndsWith)));
        case "func_operator_isnull":
        // Both isnull and isnullorempty map to the same IsNullOrWhitespace test, which takes no
        // comparison value.
        case "func_operator_isnullorempty":
          var variable3 = node.ChildNodes.Single(n => n.Term.Name == "variable");
          var operatorName3 = variable3.ChildNodes.Single().Token.ValueString;
          return Or.Combine(GetAttributeTypes(operatorName3, apiProperties).Select(x => new ViewAttributeFilter(x, null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace)));
        // Only -eq is defined as a comparison operator in the grammar, so every comparison becomes
        // an Equals filter.
        case "comparison_expression":
          var variable4 = node.ChildNodes.Single(n => n.Term.Name == "variable");
          var constant4 = node.ChildNodes.Single(n => n.Term.Name == "constant");
          var operatorName4 = variable4.ChildNodes.Single().Token.ValueString;
          var constantValue4 = constant4.ChildNodes.Single().Token.Value;
          return Or.Combine(GetAttributeTypes(operatorName4, apiProperties).Select(x => new ViewAttributeFilter(x, constantValue4, ViewAttributeFilter.ViewAttributeFilterOperator.Equals)));
      }

      // Reached for any unlisted term name and for a logical expression whose operator is neither
      // and nor or.
      throw new InvalidOperationException("Try to parse node with invalid/unknown term name: '" + node.Term?.Name + "'");
    }

    /// <summary>
    /// Builds a new Parser on each call over the shared grammar instance, so the grammar itself is
    /// constructed once, in the static field.
    /// </summary>
    internal static ViewFilter GetViewFilter(string filter, ContextToken token)
    {
      var allPossibleApiProperties = token.FacetView.DataSource.GetAllPossibleApiProperties(token);
      var parseTree = new Parser(EvvitorOData.Instance).Parse(filter);
      var root = parseTree.Root;
      // A null root means the text did not match the grammar; the parser messages and their
      // locations are joined into the exception text.
      if (root == null)
        throw new InvalidOperationException("Unable to parse the given filter string: '" + filter + "'! Error(s): " + string.Join(", ", parseTree.ParserMessages.Select(x => $"{x.Message} at {x.Location}")));
      return ParseNode(root, allPossibleApiProperties);
    }

    [Language("EvvitorOData", "1.0", "Evvitor OData Filter")]
    internal class EvvitorOData : Grammar
    {
      /// <summary>
      /// Created by the static initializer and reused by every GetViewFilter call through Instance.
      /// </summary>
      private static readonly EvvitorOData _instance = new EvvitorOData();
      /// <summary>
      /// These names mirror the term names matched in ParseNode, which uses the same strings as
      /// literals.
      /// </summary>
      internal const string COMPARISON_EXPRESSION = "comparison_expression";
      internal const string CONSTANT = "constant";
      internal const string FUNC_OPERATOR_CONTAINS = "func_operator_contains";
      internal const string FUNC_OPERATOR_ENDSWITH = "func_operator_endswith";
      internal const string FUNC_OPERATOR_ISNULL = "func_operator_isnull";
      internal const string FUNC_OPERATOR_ISNULLOREMPTY = "func_operator_isnullorempty";
      internal const string FUNC_OPERATOR_STARTSWITH = "func_operator_startswith";
      internal const string LOGICAL_EXPRESSION = "logical_expression";
      internal const string LOGICAL_EXPRESSION_AND = "logical_expression_and";
      internal const string LOGICAL_EXPRESSION_OR = "logical_expression_or";
      internal const string VARIABLE = "variable";

      /// <summary>
      /// Passing false makes the grammar case-insensitive, so keywords such as and, or and contains
      /// match in any letter case.
      /// </summary>
      public EvvitorOData() : base(false)
      {
        var term1 = new IdentifierTerminal("identifier");
        var term2 = new StringLiteral("string_literal", "'");
        var term3 = new NumberLiteral("integer_literal", NumberOptions.IntOnly);
        // Float constants accept a signed number, or NaN, INF and -INF through the regex
        // alternative.
        BnfExpression bnfExpression1 = new NumberLiteral("float_literal", NumberOptions.AllowSign) | new RegexBasedTerminal("float_literal", "(NaN)|-?(INF)");
        var term4 = new RegexBasedTerminal("boolean_literal", "(true)|(false)");
        var nonTerminal1 = new NonTerminal("func_operator");
        var nonTerminal2 = new NonTerminal("func_operator_isnull");
        var nonTerminal3 = new NonTerminal("func_operator_isnullorempty");
        var nonTerminal4 = new NonTerminal("func_operator_startswith");
        var nonTerminal5 = new NonTerminal("func_operator_endswith");
        var nonTerminal6 = new NonTerminal("func_operator_contains");
        var nonTerminal7 = new NonTerminal("comparison_operator");
        // The logical expression and its operator wrapper share one name; the wrapper is marked
        // transient below, so only the outer node appears in the tree, with the and/or node as its
        // middle child.
        var nonTerminal8 = new NonTerminal("logical_expression", typeof(BinaryOperationNode));
        var nonTerminal9 = new NonTerminal("logical_expression", typeof(BinaryOperationNode));
        var nonTerminal10 = new NonTerminal("logical_expression_and", "operator");
        var nonTerminal11 = new NonTerminal("logical_expression_or", "operator");
        var nonTerminal12 = new NonTerminal("comparison_expression");
        var nonTerminal13 = new NonTerminal("constant");
        var nonTerminal14 = new NonTerminal("variable");
        var nonTerminal15 = new NonTerminal("boolean_expression");
        var nonTerminal16 = new NonTerminal("filter_expression");

        Root = nonTerminal16;
        nonTerminal16.Rule = nonTerminal15 + Eof;
        // A parenthesised expression reduces to its inner expression because parentheses are
        // punctuation and boolean_expression is transient.
        nonTerminal15.Rule = nonTerminal1 | nonTerminal8 | nonTerminal12 | ("(" + nonTerminal15 + ")");
        nonTerminal1.Rule = nonTerminal2 | nonTerminal3 | nonTerminal4 | nonTerminal5 | nonTerminal6;
        nonTerminal2.Rule = ToTerm("isnull") + "(" + nonTerminal14 + ")";
        nonTerminal3.Rule = ToTerm("isnullorempty") + "(" + nonTerminal14 + ")";
        nonTerminal4.Rule = ToTerm("startswith") + "(" + nonTerminal14 + "," + nonTerminal13 + ")";
        nonTerminal5.Rule = ToTerm("endswith") + "(" + nonTerminal14 + "," + nonTerminal13 + ")";
        nonTerminal6.Rule = ToTerm("contains") + "(" + nonTerminal14 + "," + nonTerminal13 + ")";

        nonTerminal14.Rule = term1;

        nonTerminal8.Rule = nonTerminal15 + nonTerminal9 + nonTerminal15;
        // And gets precedence 30 against or at 10, so a -eq 1 or b -eq 2 and c -eq 3 groups as a
        // or (b and c).
        nonTerminal9.Rule = ImplyPrecedenceHere(30) + nonTerminal10 | nonTerminal11;
        nonTerminal10.Rule = ToTerm("and", "and");
        nonTerminal11.Rule = ToTerm("or", "or");

        nonTerminal12.Rule = nonTerminal14 + nonTerminal7 + nonTerminal13;
        // A constant is a quoted string, an integer, a float, true or false, or the keyword null.
        nonTerminal13.Rule = term2 | term3 | bnfExpression1 | term4 | ToTerm("null");
        nonTerminal7.Rule = ToTerm("-eq");

        // Transient nodes are replaced by their child in the parse tree, so ParseNode meets the
        // meaningful node directly instead of these wrappers.
        MarkTransient(nonTerminal16, nonTerminal15, nonTerminal1, nonTerminal9);
        RegisterOperators(10, "or");
        RegisterOperators(30, "and");
        // Keeps these symbols out of the expected-token lists in parse error messages.
        AddToNoReportGroup("(", ")", "<", ">");
        MarkPunctuation("(", ")");
      }

      internal static EvvitorOData Instance => EvvitorOData._instance;
    }
  }
}
