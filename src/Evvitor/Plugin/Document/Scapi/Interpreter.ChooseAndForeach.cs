using System;
using System.Collections;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.Document.Scapi
{
    public sealed partial class Interpreter
    {
        #region choose and foreach blocks

        /// <summary>
        /// Opens a choose block. Its own content, outside its when and otherwise branches, is skipped;
        /// the state before the block is kept in the block and restored by chooseend.
        /// </summary>
        /// <param name="callDepth">The call depth.</param>
        /// <param name="suppressOutput">if set to <c>true</c> [suppress output].</param>
        /// <param name="suppressParsing">if set to <c>true</c> [suppress parsing].</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void __choose(int callDepth, ref bool suppressOutput, ref bool suppressParsing)
        {
            // Like its branches, a choose only stands at the top level of a tag.
            if (callDepth > 0)
            {
                throw new InvalidOperationException();
            }

            this._blockStack.Push(new Choose(suppressParsing, this.CountChooseStatements++));
            suppressParsing = this._blockStack.Peek().SkipContent;
            suppressOutput = suppressParsing || this._codeBlock.codeBlock;
        }

        /// <summary>
        /// Closes a choose block and returns to the state before it.
        /// </summary>
        /// <param name="callDepth">The call depth.</param>
        /// <param name="suppressOutput">if set to <c>true</c> [suppress output].</param>
        /// <param name="suppressParsing">if set to <c>true</c> [suppress parsing].</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void __chooseend(int callDepth, ref bool suppressOutput, ref bool suppressParsing)
        {
            if (callDepth > 0)
            {
                throw new InvalidOperationException();
            }

            var poppedObj = this._blockStack.Pop();
            if (!(poppedObj is Choose choose))
            {
                throw new InvalidOperationException(GetInvalidStackMessage("chooseend", "choose", poppedObj));
            }

            suppressParsing = choose.OuterSkipContent;
            suppressOutput = suppressParsing || this._codeBlock.codeBlock;
        }

        /// <summary>
        /// Opens a loop over the elements of the second parameter: the variable of the first parameter
        /// takes the first element, and the content up to foreachend follows. An empty or missing list,
        /// or a loop in skipped content, skips the content once.
        /// </summary>
        /// <param name="variableReference">The loop variable (first parameter).</param>
        /// <param name="parameterValues">The parameter values; the second one is the list.</param>
        /// <param name="callDepth">The call depth.</param>
        /// <param name="currentPosition">The position of the foreach tag, where each further pass starts.</param>
        /// <param name="suppressOutput">if set to <c>true</c> [suppress output].</param>
        /// <param name="suppressParsing">if set to <c>true</c> [suppress parsing].</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        /// <exception cref="System.ArgumentException">The number of arguments must be 2.</exception>
        private void __foreach(
            Parser.ParsedTemplate.VariableReference variableReference,
            object[] parameterValues,
            int callDepth,
            int currentPosition,
            ref bool suppressOutput,
            ref bool suppressParsing)
        {
            if (callDepth > 0)
            {
                throw new InvalidOperationException();
            }

            if (parameterValues.Length != 2 || variableReference == null)
            {
                throw new ArgumentException("The number of arguments must be 2: a variable and a list. (foreach)");
            }

            // A text is a single value here, not a sequence of characters.
            var elements = parameterValues[1] is string ? new[] { parameterValues[1] } : parameterValues[1] as IEnumerable;
            var loop = new Loop(currentPosition, suppressParsing, variableReference.Name, elements ?? new object[0], this.CountLoopStatements++);
            this._blockStack.Push(loop);
            if (loop.MoveNext())
            {
                SetVariableValue(loop.ReferenceName, loop.Current);
            }

            suppressParsing = loop.SkipContent;
            suppressOutput = suppressParsing || this._codeBlock.codeBlock;
        }

        /// <summary>
        /// Ends a pass of the innermost loop: with a further element the template goes on after its
        /// foreach tag, otherwise the loop is closed, its variable dropped and the enclosing state
        /// restored.
        /// </summary>
        /// <param name="callDepth">The call depth.</param>
        /// <param name="currentPosition">The position in the template; set back to the foreach tag for a further pass.</param>
        /// <param name="suppressOutput">if set to <c>true</c> [suppress output].</param>
        /// <param name="suppressParsing">if set to <c>true</c> [suppress parsing].</param>
        /// <exception cref="System.InvalidOperationException"></exception>
        private void __foreachend(int callDepth, ref int currentPosition, ref bool suppressOutput, ref bool suppressParsing)
        {
            if (callDepth > 0)
            {
                throw new InvalidOperationException();
            }

            var topObj = this._blockStack.Count > 0 ? this._blockStack.Peek() : null;
            if (!(topObj is Loop loop))
            {
                throw new InvalidOperationException(GetInvalidStackMessage("foreachend", "foreach", topObj));
            }

            if (loop.MoveNext())
            {
                SetVariableValue(loop.ReferenceName, loop.Current);
                // The interpreter moves on by one element, to the element after the foreach tag.
                currentPosition = loop.StartPosition;
                suppressParsing = loop.SkipContent;
            }
            else
            {
                this._blockStack.Pop();
                DropVariable(loop.ReferenceName);
                suppressParsing = this._blockStack.Count > 0 && this._blockStack.Peek().SkipContent;
            }

            suppressOutput = suppressParsing || this._codeBlock.codeBlock;
        }

        #endregion choose and foreach blocks

        #region attribute functions

        /// <summary>
        /// attribute(entity, attributeType[, default][, tableNestingLevel]): the value of the entity's
        /// attribute (a proxy stands for its primary entity) in the interpreter culture, as it is
        /// displayed; an empty value gives the default text (empty without one).
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The display value of the attribute.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be at least 2.</exception>
        private object __attribute(object[] parameterValues)
        {
            if (parameterValues.Length < 2)
            {
                throw new ArgumentException("The number of arguments must be at least 2. (" + "__attribute".Substring(2) + ")");
            }

            var entity = parameterValues[0] as IEntity ?? (parameterValues[0] as ProxyBase)?.PrimaryEntity;
            if (entity == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to IEntity. (" + "__attribute".Substring(2) + ")");
            }

            var attributeTypeName = parameterValues[1] as string;
            if (attributeTypeName == null)
            {
                throw new ArgumentException("Second parameter (attributeTypeName) is null or can't be converted to string. (" + "__attribute".Substring(2) + ")");
            }

            // As with property: a text third parameter is the default value; the first whole number
            // after the attribute type is the table nesting level.
            var defaultValue = parameterValues.Length > 2 ? parameterValues[2] as string ?? string.Empty : string.Empty;
            var tableNestingLevel = parameterValues.Skip(2).OfType<int>().FirstOrDefault();

            var method = FallbackMethod ?? entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            IAttributeType attributeType = null;
            method?.AttributeTypes.TryGetValue(attributeTypeName, out attributeType);

            object retVal = GetPropertyValueForDisplay(entity, attributeType, entity.GetAttributeValue(attributeTypeName, Culture), tableNestingLevel);
            if (retVal == null || retVal is string && string.IsNullOrEmpty((string)retVal))
            {
                retVal = defaultValue;
            }

            if (retVal is string cast)
            {
                retVal = RtfReplaceForNonWesternCultures(cast, Culture);
            }

            return retVal;
        }

        #endregion attribute functions

        #region entity functions

        /// <summary>
        /// entity(originKey): the entity that entitykey gave the origin key of, loaded from the
        /// template's storage in the version the run sees (<see cref="EnsureCorrectVersionEntity" />);
        /// null for an unknown key.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The entity or null.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __entity(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__entity).Substring(2)})");
            }

            var originKey = parameterValues[0] as string;
            if (string.IsNullOrWhiteSpace(originKey))
            {
                throw new ArgumentException($"First parameter is null or can't be converted to string. ({nameof(__entity).Substring(2)})");
            }

            var entity = ContextStorage?.LoadByOriginKey<IEntity>(originKey);
            return entity == null || this._releaseCycleBehaviour == null ? entity : EnsureCorrectVersionEntity(entity);
        }

        /// <summary>
        /// entitypathentities(entity): the entities on the root path of the entity's proxy in the
        /// facet view that applies to it (<see cref="EntityRootPathElements" />), in the order of that path.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The entities of the root path; empty without a facet view.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __entitypathentities(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__entitypathentities).Substring(2)})");
            }

            var entity = parameterValues[0] as IEntity ?? (parameterValues[0] as ProxyBase)?.PrimaryEntity;
            if (entity == null)
            {
                throw new ArgumentException($"First parameter is null or can't be converted to IEntity. ({nameof(__entitypathentities).Substring(2)})");
            }

            return new ArrayList(EntityRootPathElements(entity).Select(proxy => proxy.PrimaryEntity).ToList());
        }

        #endregion entity functions
    }
}
