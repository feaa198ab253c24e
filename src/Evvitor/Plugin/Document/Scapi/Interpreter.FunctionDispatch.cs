/*
 * Runs one parsed template function call for the interpreter. It first reads the skip state from
 * the innermost open block and evaluates the call's parameters. Unless parsing is suppressed, it
 * then matches the call's name exactly against lowercase keywords and returns the result of the
 * matching handler. Block keywords such as foreach, choose, when, otherwise, switchtoculture and
 * code receive the shared suppressOutput and suppressParsing flags by reference, so each one
 * changes how the calls after it are treated. Smaller helpers keep per-instance dictionaries of
 * bookmark parameters and ExternalPre objects, build link targets from a configured base URI, turn
 * attribute values into display values, and read the variable table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.Document.Scapi
{
    public sealed partial class Interpreter
    {
        #region Methods

        /// <summary>
        /// Execute a SCAPI function call.
        /// </summary>
        /// <param name="functionCall">The function call to execute.</param>
        /// <param name="callDepth">The depth of recursion.</param>
        /// <param name="currentPosition">Current position.</param>
        /// <param name="suppressOutput">if set to <c>true</c> [suppress output].</param>
        /// <param name="suppressParsing">if set to <c>true</c> [suppress parsing].</param>
        /// <returns>The return value of the executed function call.</returns>
        /// <exception cref="NotSupportedException">Thrown if the function call is unknown.</exception>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Its big. No maintainability goal.")]
        private object ExecuteFunctionCall(
            Parser.ParsedTemplate.FunctionCall functionCall,
            int callDepth,
            ref int currentPosition,
            ref bool suppressOutput,
            ref bool suppressParsing)
        {
            // Stays null for every handler that does not assign it, such as definition, drop, the
            // list mutators and all block keywords. It also stays null for any call skipped
            // because parsing is suppressed.
            object returnValue = null;

            // When set, the parameters are left unevaluated and stay null in the parameters array.
            // The flag comes only from the innermost open block; an empty block stack, or a block
            // that is neither Choose nor Loop, leaves it false.
            bool innerSkipContent = false;
            if (this._blockStack.Count > 0)
            {
                var block = this._blockStack.Peek();

                // For a Choose the OuterSkipContent value is used, and for a Loop its SkipContent
                // value. Each is read through an explicit cast after the type test.
                if (block is Choose)
                {
                    innerSkipContent = ((Choose)block).OuterSkipContent;
                }
                else if (block is Loop)
                {
                    innerSkipContent = ((Loop)block).SkipContent;
                }
            }

            // Holds the unevaluated first parameter node when it is a variable reference, so
            // definition, drop, null and foreach can name the variable itself rather than receive
            // its evaluated value. It stays null when the call has no parameters or the first one
            // is some other expression.
            Parser.ParsedTemplate.VariableReference variableReference = null;

            // first evaluate the parameters:
            var parameters = new object[functionCall.Parameters.Count];
            // Parameters are evaluated left to right before dispatch, so every handler, including
            // the block keywords, sees values that are already computed. Each evaluation runs one
            // call depth deeper than this call.
            for (int i = 0; i < functionCall.Parameters.Count; ++i)
            {
                // Only the first parameter is inspected for a variable reference; a reference in
                // any later position is simply evaluated like any other expression.
                if (i == 0)
                {
                    // for 'definition' and 'drop' only:
                    // out parameters are variable references in the first position.
                    variableReference = functionCall.Parameters[i] as Parser.ParsedTemplate.VariableReference;
                }

                // Under a skipping block nothing is evaluated, so nested function calls inside the
                // parameters are never executed and every slot stays null.
                if (!innerSkipContent)
                {
                    // suppress parsing is suppressed on "when" expression evaluation
                    bool tempSuppressParsing = suppressParsing && functionCall.Name != "when";
                    // Each parameter gets a copy of the suppression flag. For a when call the copy
                    // starts false, so its condition is fully evaluated even inside a suppressed
                    // region; for every other call it carries the current value.
                    parameters[i] = this.EvaluateExpression(
                        functionCall.Parameters[i],
                        callDepth + 1,
                        ref currentPosition,
                        ref suppressOutput,
                        ref tempSuppressParsing);
                    // The copy is merged back with OR, so evaluating a parameter can switch
                    // suppression on for the rest of this call but can never switch it off. For
                    // when, a suppressParsing that was already true stays true whatever the copy
                    // ends as.
                    suppressParsing |= tempSuppressParsing;
                }
            }

            // With parsing suppressed, only the block start and end keywords listed here are
            // dispatched, so block nesting keeps being tracked while every other call does nothing
            // and returns null. As a consequence, an unknown name raises NotSupportedException
            // only outside suppressed regions.
            if (!suppressParsing ||
                functionCall.Name == "foreach" ||
                functionCall.Name == "foreachend" ||

                functionCall.Name == "choose" ||
                functionCall.Name == "chooseend" ||
                functionCall.Name == "when" ||
                functionCall.Name == "whenend" ||
                functionCall.Name == "otherwise" ||
                functionCall.Name == "otherwiseend" ||
                functionCall.Name == "switchtoculture" ||
                functionCall.Name == "switchtocultureend" ||
                functionCall.Name == "code" ||
                functionCall.Name == "codeend")
            {
                // Matching is case-sensitive, and no count or type checks on the parameters happen
                // here; each handler receives the whole evaluated array. Where several case labels
                // share one handler, the alternate spellings behave identically.
                switch (functionCall.Name)
                {
                    case "filter":
                        // filter result is discarded
                        break;

                    // All five directives yield an empty string instead of leaving the result
                    // null, and their parameters, though evaluated, are not used.
                    case "prefix":   // both are section directives and shouldn't have any effect on output
                    case "suffix":
                    case "context":  // sets the document content context for the document
                    case "language":
                    case "documentcontentflag": //flags the Document with the required content context
                        returnValue = string.Empty;
                        break;

                    // Logical and comparison keywords receive the already evaluated parameter
                    // array, so any nested calls inside their arguments have run before the
                    // handler is entered.
                    case "and":
                        returnValue = __and(parameters);
                        break;

                    // The handler's result, if any, is not stored, so appendcolumntext always
                    // evaluates to null.
                    case "appendcolumntext":
                        __appendcolumntext(parameters);
                        break;

                    case "asinteger":
                        returnValue = __asinteger(parameters);
                        break;

                    case "asdouble":
                        returnValue = this.__assingle(parameters);
                        break;

                    case "associationdiagram":
                        returnValue = this.__associationdiagram(parameters);
                        break;

                    case "attribute":
                        returnValue = this.__attribute(parameters);
                        break;

                    case "attribute_ext":
                        returnValue = this.__attribute_ext(parameters);
                        break;

                    case "attribute_bool":
                        returnValue = this.__attribute_bool(parameters);
                        break;

                    case "attribute_links":
                        returnValue = this.__attribute_links(parameters);
                        break;

                    case "attribute_multiselect":
                        returnValue = this.__attribute_multiselect(parameters);
                        break;

                    // attributesofkey and attributes_of_key are two spellings routed to the same
                    // handler with the same parameters.
                    case "attributesofkey":
                    case "attributes_of_key":
                        returnValue = this.__attributesofkey(parameters);
                        break;

                    case "bookmark":
                        returnValue = this.__bookmark(parameters);
                        break;

                    case "bookmarkend":
                        returnValue = this.__bookmarkend(parameters);
                        break;

                    case "bookmarklink":
                        returnValue = this.__bookmarklink(parameters);
                        break;

                    case "bulletlistaddentry":
                        returnValue = __bulletlistaddentry(parameters);
                        break;

                    case "bulletlistcreate":
                        returnValue = __bulletlistcreate(parameters);
                        break;

                    case "bulletlistwrite":
                        returnValue = __bulletlistwrite(parameters);
                        break;

                    case "externallink":
                        returnValue = __externallink(parameters);
                        break;

                    case "calculateperfomancevalues":
                        returnValue = this.__calculateperfomancevalues(parameters);
                        break;

                    case "columnadd":
                        returnValue = __columnadd(parameters);
                        break;

                    case "columnbackground":
                        returnValue = __columnbackground(parameters);
                        break;

                    case "configstringvalue":
                        returnValue = this.__configstringvalue(parameters);
                        break;

                    case "containeddiagrams":
                        returnValue = this.__containeddiagrams(parameters);
                        break;

                    case "containedfolder":
                        returnValue = __containedfolder(parameters);
                        break;

                    case "containeditems":
                        returnValue = this.__containeditems(parameters);
                        break;

                    case "containedshapes":
                        returnValue = __containedshapes(parameters);
                        break;

                    case "conversion":
                        returnValue = this.__conversion(parameters);
                        break;

                    // Both keywords build their value through __attributefilter, so a template may
                    // use either name.
                    case "attributefilter":
                    case "createattributecomparer":
                        returnValue = this.__attributefilter(parameters);
                        break;

                    // createdelegate and imagerendererdelegate share one handler, so both names
                    // yield the same value for the same arguments.
                    case "createdelegate":
                    case "imagerendererdelegate":
                        returnValue = __imagerendererdelegate(parameters);
                        break;

                    // Reads the list stored under the ColorTableEntries variable key and copies
                    // its strings into a fresh ArrayList, so changes the template makes to the
                    // returned list leave the stored one untouched. When no such variable exists,
                    // an empty ArrayList is returned; parameters are ignored.
                    case "colortableentries":
                        var colorTableEntries = this._variables.ContainsKey(Interpreter.ColorTableEntries)
                                ? this._variables[Interpreter.ColorTableEntries] as List<string>
                                : new List<string>();
                        returnValue = new System.Collections.ArrayList();
                        (returnValue as System.Collections.ArrayList).AddRange(colorTableEntries);
                        break;

                    case "colorcomponents":
                        returnValue = __colorcomponents(parameters);
                        break;

                    case "coverpage":
                        returnValue = this.__coverpage(parameters);
                        break;

                    case "coverpageelements":
                        returnValue = this.__coverpageelements(parameters);
                        break;

                    // definition receives both the raw variable reference and the evaluated
                    // parameters, whose first slot holds the evaluated value of that same
                    // reference.
                    case "definition":
                        this.__definition(variableReference, parameters);
                        break;

                    case "diagramcategory":
                        returnValue = this.__diagramcategory(parameters);
                        break;

                    case "diagrampath":
                        returnValue = this.__diagrampath(parameters);
                        break;

                    case "documentcontent":
                        returnValue = this.__documentcontent(parameters);
                        break;

                    case "documentsectioncontent":
                        returnValue = this.__documentsectioncontent(parameters);
                        break;

                    case "getdocumentcontentroot":
                        returnValue = this.__getdocumentcontentroot(parameters);
                        break;

                    case "entitycategory":
                        returnValue = this.__entitycategory(parameters);
                        break;

                    case "entitypath":
                        returnValue = this.__entitypath(parameters);
                        break;

                    case "entitypathentities":
                        returnValue = this.__entitypathentities(parameters);
                        break;

                    // drop needs only the variable reference, so its evaluated parameters are
                    // discarded.
                    case "drop":
                        this.__drop(variableReference);
                        break;

                    case "entity":
                        returnValue = this.__entity(parameters);
                        break;

                    case "entityattributecomparer":
                        returnValue = this.__entityattributecomparer(parameters);
                        break;

                    case "entityfactsheetdata":
                        returnValue = this.__entityfactsheetdata(parameters);
                        break;

                    case "entitykey":
                        returnValue = __entitykey(parameters);
                        break;

                    case "entitytype":
                        returnValue = __entitytype(parameters);
                        break;

                    case "entitytypepredicate":
                        returnValue = __entitytypepredicate(parameters);
                        break;

                    case "entityversioncontainer":
                        returnValue = this.__entityversioncontainer(parameters);
                        break;

                    case "entityisreleasedversion":
                        returnValue = this.__entityisreleasedversion(parameters);
                        break;

                    case "equals":
                        returnValue = __equals(parameters);
                        break;

                    case "facetviewdata":
                        returnValue = this.__facetviewdata(parameters);
                        break;

                    // Same copy pattern as colortableentries, here reading the FontTableEntries
                    // key; a missing key gives an empty ArrayList.
                    case "fonttableentries":
                        var fontTableEntries = this._variables.ContainsKey(FontTableEntries)
                                ? this._variables[FontTableEntries] as List<string>
                                : new List<string>();
                        returnValue = new System.Collections.ArrayList();
                        (returnValue as System.Collections.ArrayList).AddRange(fontTableEntries);
                        break;

                    case "format":
                        returnValue = __format(parameters);
                        break;

                    case "getvalueordefault":
                        returnValue = __getvalueordefault(parameters);
                        break;

                    case "stringleft":
                        returnValue = __stringleft(parameters);
                        break;

                    case "stringright":
                        returnValue = __stringright(parameters);
                        break;

                    case "stringmid":
                        returnValue = __stringmid(parameters);
                        break;

                    // ge, gt, le and lt are separate keywords, each with its own handler, and
                    // their results are returned here without any conversion.
                    case "ge":
                        returnValue = __ge(parameters);
                        break;

                    case "getchilddiagram":
                        returnValue = this.__getChildDiagram(parameters);
                        break;

                    case "getchildren":
                        returnValue = this.__getChildren(parameters);
                        break;

                    case "getinnerdiagrams":
                        returnValue = this.__getinnerdiagrams(parameters);
                        break;

                    case "getreleasehistory":
                        returnValue = this.__getreleasehistory(parameters);
                        break;

                    case "getstandardprocesshierarchy":
                        returnValue = this.__getstandardprocesshierarchy(parameters);
                        break;

                    case "getstandardprocesshierarchy_nextlevel":
                        returnValue = this.__getstandardprocesshierarchy_nextlevel(parameters);
                        break;

                    case "getsuperiordiagrams":
                        returnValue = this.__getsuperiordiagrams(parameters);
                        break;

                    case "graphnodesort":
                        returnValue = this.__graphnodesort(parameters);
                        break;

                    case "groupbyattribute":
                        returnValue = this.__groupbyattribute(parameters);
                        break;

                    case "gt":
                        returnValue = __gt(parameters);
                        break;

                    // if is dispatched like any other function: all of its parameters are
                    // evaluated before __if runs, so it does not stop the side effects of any
                    // argument. This differs from the when block keyword, which receives the
                    // suppression flags.
                    case "if":
                        returnValue = __if(parameters);
                        break;

                    case "image":
                        returnValue = this.__image(parameters);
                        break;

                    case "imagepart":
                        returnValue = this.__imagepart(parameters);
                        break;

                    case "imagefromlinkattribute":
                        returnValue = this.__imagefromlinkattribute(parameters);
                        break;

                    case "intadd":
                        returnValue = __intadd(parameters);
                        break;

                    case "itemkind":
                        returnValue = __itemkind(parameters);
                        break;

                    case "itemshapes":
                        returnValue = this.__itemshapes(parameters);
                        break;

                    case "lastversionentity":
                        returnValue = this.__lastversionentity(parameters);
                        break;

                    case "le":
                        returnValue = __le(parameters);
                        break;

                    case "length":
                        returnValue = __length(parameters);
                        break;

                    case "linebreak":
                        returnValue = __linebreak(parameters);
                        break;

                    case "linkeddiagrams":
                        returnValue = this.__linkeddiagrams(parameters);
                        break;

                    case "linkeditems":
                        returnValue = this.__linkeditems(parameters);
                        break;

                    // listadd, listaddunique, listremove, listsettry, listsort and listunique
                    // store no result, so they evaluate to null and act only through what their
                    // handler does with the arguments.
                    case "listadd":
                        __listadd(parameters);
                        break;

                    case "listaddunique":
                        __listaddunique(parameters);
                        break;

                    case "listcount":
                        returnValue = __listcount(parameters);
                        break;

                    case "listcreate":
                        returnValue = __listcreate(parameters);
                        break;

                    case "listcomparer":
                        returnValue = __listcomparer(parameters);
                        break;

                    case "listcontains":
                        returnValue = __listcontains(parameters);
                        break;

                    case "listelement":
                        returnValue = __listelement(parameters);
                        break;

                    case "listelementtry":
                        returnValue = __listelementtry(parameters);
                        break;

                    case "listempty":
                        returnValue = __listempty(parameters);
                        break;

                    case "listfilter":
                        returnValue = __listfilter(parameters);
                        break;

                    case "listindex":
                        returnValue = __listindex(parameters);
                        break;

                    case "listmerge":
                        returnValue = __listmerge(parameters);
                        break;

                    case "listsplice":
                        returnValue = __listsplice(parameters);
                        break;

                    // listmerge_sublists and listreorg_tuplelist share one handler and behave
                    // identically.
                    case "listmerge_sublists":
                    case "listreorg_tuplelist":
                        returnValue = __listreorg_tuplelist(parameters);
                        break;

                    case "listremove":
                        __listremove(parameters);
                        break;

                    case "listsettry":
                        __listsettry(parameters);
                        break;

                    case "listsort":
                        __listsort(parameters);
                        break;

                    case "listspartition":
                        returnValue = __listspartition(parameters);
                        break;

                    case "listunique":
                        __listunique(parameters);
                        break;

                    case "lt":
                        returnValue = __lt(parameters);
                        break;

                    case "mathadd":
                        returnValue = this.__mathadd(parameters);
                        break;

                    // Two spellings reach the same division handler; likewise, the two subtraction
                    // spellings below share __mathsubstract.
                    case "mathdivide":
                    case "mathdevide":
                        returnValue = this.__mathdivide(parameters);
                        break;

                    case "mathmultiply":
                        returnValue = this.__mathmultiply(parameters);
                        break;

                    case "mathround":
                        returnValue = this.__mathround(parameters);
                        break;

                    case "mathsubtract":
                    case "mathsubstract":
                        returnValue = this.__mathsubstract(parameters);
                        break;

                    case "not":
                        returnValue = __not(parameters);
                        break;

                    case "now":
                        returnValue = this.__now(parameters);
                        break;

                    // null, like definition, takes the raw variable reference together with the
                    // evaluated parameters and leaves the result null.
                    case "null":
                        this.__null(variableReference, parameters);
                        break;

                    case "nullorempty":
                        returnValue = __nullorempty(parameters);
                        break;

                    case "or":
                        returnValue = __or(parameters);
                        break;

                    case "orderbysequencenumber":
                        returnValue = __orderbysequencenumber(parameters);
                        break;

                    case "orderbyzindex":
                        returnValue = __orderbyzindex(parameters);
                        break;

                    case "pagebreak":
                        returnValue = __pagebreak(parameters);
                        break;

                    case "pathdirectory":
                        returnValue = this.__pathdirectory(parameters);
                        break;

                    case "permalink":
                        returnValue = this.__permalink(parameters);
                        break;

                    case "properties":
                        returnValue = this.__properties(parameters);
                        break;

                    // Both spellings map to __scopefilteredentities.
                    case "scopefilteredentities":
                    case "scopedfilteredentities":
                        returnValue = this.__scopefilteredentities(parameters);
                        break;

                    case "properties_ext":
                        returnValue = this.__properties_ext(parameters);
                        break;

                    case "documentlogo":
                        returnValue = this.__documentlogo(parameters);
                        break;

                    // documenttitle is called without the parameter array, so any arguments
                    // written in the template are evaluated but ignored.
                    case "documenttitle":
                        returnValue = this.__documenttitle();
                        break;

                    case "property":
                        returnValue = this.__property(parameters);
                        break;

                    case "propertydisplayname":
                        returnValue = this.__propertydisplayname(parameters);
                        break;

                    case "proxydisplayname":
                        returnValue = this.__proxydisplayname(parameters);
                        break;

                    case "proxyfullname":
                        returnValue = this.__proxyfullname(parameters);
                        break;

                    case "relateditems":
                        returnValue = this.__relateditems(parameters);
                        break;

                    case "relatedshapes":
                        returnValue = __relatedshapes(parameters);
                        break;

                    case "relationitems":
                        returnValue = this.__relationitems(parameters);
                        break;

                    // The long and short forms of this keyword map to one handler.
                    case "relatedshapes_includingassociationdiagram":
                    case "relatedshapes_incl_assoc_dgm":
                        returnValue = this.__relatedshapes_incl_assoc_dgm(parameters);
                        break;

                    case "releasecyclediagram":
                        returnValue = this.__releasecyclediagram(parameters);
                        break;

                    case "releasecyclediagramshapes":
                        returnValue = this.__releasecyclediagramshapes(parameters);
                        break;

                    case "releasecyclediagrampredecessoreventshape":
                        returnValue = this.__releasecyclediagrampredecessoreventshape(parameters);
                        break;

                    case "releasecyclediagramsuccessoreventshape":
                        returnValue = this.__releasecyclediagramsuccessoreventshape(parameters);
                        break;

                    case "releasecyclediagramtaskdata":
                        returnValue = this.__releasecyclediagramtaskdata(parameters);
                        break;

                    case "releasecyclehistorydata":
                        returnValue = this.__releasecyclehistorydata(parameters);
                        break;

                    // remark's call stores no result, so the keyword evaluates to null.
                    case "remark":
                        __remark(parameters);
                        break;

                    case "rowcreate":
                        returnValue = __rowcreate(parameters);
                        break;

                    case "rowwrite":
                        returnValue = __rowwrite(parameters);
                        break;

                    case "rtfembed":
                        returnValue = this.__rtfembed(parameters);
                        break;

                    case "runtimecontexthaseditorrole":
                        returnValue = this.__runtimecontexthaseditorrole(parameters);
                        break;

                    case "shapediagram":
                        returnValue = __shapediagram(parameters);
                        break;

                    case "shapeheight_mm":
                        returnValue = __shapeheight_mm(parameters);
                        break;

                    case "shapeitem":
                        returnValue = this.__shapeitem(parameters);
                        break;

                    case "shapessortx":
                        returnValue = __shapessortx(parameters);
                        break;

                    case "shapessortxy":
                        returnValue = __shapessortxy(parameters);
                        break;

                    case "shapessorty":
                        returnValue = __shapessorty(parameters);
                        break;

                    case "shapessortyx":
                        returnValue = __shapessortyx(parameters);
                        break;

                    case "shapewidth_mm":
                        returnValue = __shapewidth_mm(parameters);
                        break;

                    case "shapeposx_mm":
                        returnValue = __shapeposx_mm(parameters);
                        break;

                    case "shapeposy_mm":
                        returnValue = __shapeposy_mm(parameters);
                        break;

                    // Both spellings map to __sortedstructureshapes.
                    case "sorted_structure_shapes":
                    case "sortedstructureshapes":
                        returnValue = this.__sortedstructureshapes(parameters);
                        break;

                    case "stringconcat":
                        returnValue = __stringconcat(parameters);
                        break;

                    case "stringcomparer":
                        returnValue = __stringcomparer(parameters);
                        break;

                    case "stringjoin":
                        returnValue = __stringjoin(parameters);
                        break;

                    case "stringreplace":
                        returnValue = __stringreplace(parameters);
                        break;

                    case "stringsplit":
                        returnValue = __stringsplit(parameters);
                        break;

                    case "stringshort":
                        returnValue = __stringshort(parameters);
                        break;

                    case "stringtrim":
                        returnValue = __stringtrim(parameters);
                        break;

                    case "stringtrimellipsis":
                        returnValue = __stringtrimellipsis(parameters);
                        break;

                    case "sublistcontains":
                        returnValue = __sublistcontains(parameters);
                        break;

                    case "sublistindex":
                        returnValue = __sublistindex(parameters);
                        break;

                    case "toc":
                        returnValue = __toc(parameters);
                        break;

                    case "trace":
                        returnValue = this.__trace(parameters);
                        break;

                    case "type":
                        returnValue = __type(parameters);
                        break;

                    case "zindex":
                        returnValue = __zindex(parameters);
                        break;

                    // Block keywords get the call depth and the shared flags by reference, so
                    // changes they make to suppressOutput and suppressParsing persist after this
                    // method returns and decide whether later calls are dispatched. These cases
                    // are the only ones reached while parsing is suppressed.
                    case "choose":
                        this.__choose(callDepth, ref suppressOutput, ref suppressParsing);
                        break;

                    case "chooseend":
                        this.__chooseend(callDepth, ref suppressOutput, ref suppressParsing);
                        break;

                    // code and codeend receive only suppressOutput, so they cannot change
                    // suppressParsing.
                    case "code":
                        this.__code(callDepth, ref suppressOutput);
                        break;

                    case "codeend":
                        this.__codeend(callDepth, ref suppressOutput);
                        break;

                    // foreach receives currentPosition by value, along with the raw variable
                    // reference and evaluated parameters. foreachend below is the only handler in
                    // this switch given currentPosition by reference, and so the only one able to
                    // change where interpretation continues after this call.
                    case "foreach":
                        this.__foreach(variableReference, parameters, callDepth, currentPosition, ref suppressOutput, ref suppressParsing);
                        break;

                    case "foreachend":
                        this.__foreachend(callDepth, ref currentPosition, ref suppressOutput, ref suppressParsing);
                        break;

                    case "otherwise":
                        this.__otherwise(callDepth, ref suppressOutput, ref suppressParsing);
                        break;

                    case "otherwiseend":
                        this.__otherwiseend(callDepth, ref suppressOutput, ref suppressParsing);
                        break;

                    // when and switchtoculture are the block keywords that also receive evaluated
                    // parameters. For when, those were computed with the temporary suppression
                    // copy starting false.
                    case "when":
                        this.__when(parameters, callDepth, ref suppressOutput, ref suppressParsing);
                        break;

                    case "whenend":
                        this.__whenend(callDepth, ref suppressOutput, ref suppressParsing);
                        break;

                    case "switchtoculture":
                        this.__switchtoculture(parameters, callDepth, ref suppressOutput, ref suppressParsing);
                        break;

                    case "switchtocultureend":
                        this.__switchtocultureend(callDepth, ref suppressOutput, ref suppressParsing);
                        break;

                    // Reached only for a name outside this list while parsing is not suppressed;
                    // the message quotes the name exactly as written in the template.
                    default:
                        throw new NotSupportedException(string.Format("Unknown keyword '{0}'.", functionCall.Name));
                }
            }

            // The caller receives the handler's result unchanged; no conversion to string happens
            // here.
            return returnValue;
        }

        /// <summary>
        /// Get a bookmark parameter for a bookmark name. The bookmark parameter value can be substituted in a
        /// bookmarklink later.
        /// </summary>
        /// <param name="bookmarkName">Name of the bookmark to get the bookmark parameter for.</param>
        /// <returns>A bookmark parameter.</returns>
        private string GetBookmarkParam(string bookmarkName)
        {
            // Maps each bookmark name to one generated parameter held in _bookmarks. The first
            // request creates it, and later requests for the same name return the same string, so
            // repeated lookups for one name always agree.
            string bookmarkParam = null;
            if (!this._bookmarks.TryGetValue(bookmarkName, out bookmarkParam))
            {
                // The value is "_ref" followed by the GUID in "n" format, 32 hex digits without
                // hyphens, giving a 36-character string. One assignment expression stores it in
                // the dictionary and in the local that is returned.
                this._bookmarks[bookmarkName] = bookmarkParam = "_ref" + Guid.NewGuid().ToString("n");
            }

            return bookmarkParam;
        }

        /// <summary>
        /// Gets an existing <see cref="ExternalPre"/> instance or creates a new instance.
        /// </summary>
        /// <param name="filename">Name of the file used by the <see cref="ExternalPre"/> instance.</param>
        /// <param name="boundary">The boundary used by the <see cref="ExternalPre"/> instance.</param>
        /// <returns>An <see cref="ExternalPre"/> instance with the given filename and boundary.</returns>
        /// <remarks>
        /// <para>If the stored <see cref="ExternalPre"/> is null, a new instance is created and returned.</para>
        /// </remarks>
        private ExternalPre GetExternalPre(string filename, string boundary)
        {
            // The cache key joins filename and boundary with "::", so filename "a" with boundary
            // "b" uses key "a::b", and repeated calls with that pair reuse one ExternalPre.
            var key = string.Format("{0}::{1}", filename, boundary);
            ExternalPre pre;
            // A missing key and a stored null entry are both treated as absent, and the new
            // instance replaces the null entry under the same key.
            if (!this._externalPres.TryGetValue(key, out pre) || pre == null)
            {
                pre = this._externalPres[key] = new ExternalPre(filename, boundary);
            }

            return pre;
        }

        /// <summary>
        /// Gets the link URI for a given locator.
        /// </summary>
        /// <param name="locator">The locator to create a link for.</param>
        /// <param name="protocol">The protocol of the link (may be null or Uri.UriSchemeHttp).</param>
        /// <returns>The web link built from the base URI if a protocol and a base URI are set, otherwise the locator.</returns>
        private string GetLinkLocator(string locator, string protocol)
        {
            // A web link is built only when both a protocol and a configured base URI are present;
            // if either is null or empty, the locator comes back unchanged.
            if (!string.IsNullOrEmpty(protocol) && !string.IsNullOrEmpty(this._webLinkBaseUri))
            {
                // Use a web-link rather than external link
                var url = this._webLinkBaseUri.Replace("{protocol}", protocol).Replace("{locator}", locator);
                // The base URI acts as a template in which every {protocol} and {locator}
                // placeholder is replaced. The result is returned as is when it already forms a
                // well-formed absolute URI.
                if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
                {
                    return url;
                }

                // If the substituted string is not absolute, an http scheme prefix is tried, so a
                // base URI written without a scheme can still yield an absolute link.
                if (Uri.IsWellFormedUriString("http://" + url, UriKind.Absolute))
                {
                    return "http://" + url;
                }

                // When neither form validates, the substituted string is still returned, rather
                // than falling back to the plain locator.
                return url;
            }

            return locator;
        }

        /// <summary>
        /// Gets the property value for display.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="attributeType">Type of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <param name="tableNestingLevel">The level of table nesting the current document is at.  Since
        /// we want to avoid nested documents (to prevent collapsing of tables), this may need to
        /// prevent the recursive rendering of the document by returning a link instead.</param>
        /// <returns>The value to display.</returns>
        private object GetPropertyValueForDisplay(IEntity entity, IAttributeType attributeType, object value, int tableNestingLevel)
        {
            // A null value becomes an empty string before the data type is looked at, so null
            // never reaches the data-type handling below.
            if (value == null)
            {
                return string.Empty;
            }

            // A null attributeType makes the switched value null, which matches no case label and
            // lands in default, returning the raw value. Default is written first, but C# picks it
            // only when no other label matches.
            switch (attributeType?.DataType)
            {
                default:
                    return value;

                // These data types are converted through StorageUtility using this interpreter's
                // Culture and the given entity, with false and int.MaxValue passed as the last two
                // arguments for every one of them.
                case AttributeDataType.List:
                case AttributeDataType.ProxyCollection:
                case AttributeDataType.EntityCollection:
                case AttributeDataType.LinksValue:
                case AttributeDataType.UnitOfMeasure:
                case AttributeDataType.Date:
                case AttributeDataType.AggregationDefinition:
                case AttributeDataType.TableDefinition:
                case AttributeDataType.TableData:
                    return StorageUtility.GetAttributeValueForDisplayFromValue(
                        value,
                        attributeType,
                        Culture,
                        entity,
                        false,
                        int.MaxValue);

                // Html values are first turned into a string with string.Format, then handed to
                // __formatAttribute together with the table nesting level.
                case AttributeDataType.Html:
                    return this.__formatAttribute(string.Format("{0}", value), null, tableNestingLevel);

                // An Unknown data type displays as empty even when a non-null value is present.
                case AttributeDataType.Unknown:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Get the value of a defined variable.
        /// </summary>
        /// <param name="name">Name of the variable.</param>
        /// <returns>The value or null if not found</returns>
        private object GetVariableValue(string name)
        {
            // A missing name and a name stored with a null value both yield null here;
            // IsVariableKnown is the way to tell them apart.
            object value = null;
            this._variables.TryGetValue(name, out value);
            return value;
        }

        /// <summary>
        /// Determine if a variable is known.
        /// </summary>
        /// <param name="name">Name of variable.</param>
        /// <returns>True if variable is known, false if not.</returns>
        private bool IsVariableKnown(string name)
        {
            // Only the key is checked, so a variable defined with a null value still counts as
            // known.
            return this._variables.ContainsKey(name);
        }

        #endregion
    }
}
