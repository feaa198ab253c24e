using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators
{
    /// <summary>
    /// Various command combinations, where the combinations are not arbitrary by random.
    /// The names of the functions and the ordering of the loops indicate, which variables are foreseen. 
    /// Those variables which are not included need to retain constant within the loops.
    /// As the only way to influence the number of loop passes is by updating the constants, two  constants, which must get introduced,
    /// do not use the coherent naming pattern.
    /// </summary>
    public static class ExampleViewArgsCommandGenerator
    {
        /// <summary>
        /// reserves an extra variable to count the possibilities for DatbaseAttributeTypes
        /// </summary>
        private const Int32 ATTRIBUTE_COUNT = 5;

        /// <summary>
        /// let both EntityType possiblities appear equally often
        /// </summary>
        private const Int32 ENTITY_TYPE_COUNT = 2;

        /// <summary>
        /// reserve space for 20 externally stored example files
        /// </summary>
        private const Int32 FILE_COUNT = 20;

        /// <summary>
        /// let all ItemKind possiblities appear twice or three times (hierarchy work)
        /// </summary>
        private const Int32 ITEM_KIND_COUNT = 4;

        /// <summary>
        /// provide space for 2 different PermissionTypes (Search vs Read)
        /// since PermissionType is not limited to those values
        /// and could also be defined by other plugins (eg Evvitor.Processes => State)
        /// </summary>
        private const Int32 PERMISSION_TYPE_COUNT = 2;

        /// <summary>
        /// 4 strings to iterate through for every inserted Type. Achieved by combining: null vs containing value
        /// and (PermissionType.Read and page=2,pageSize=50) and (attribute and operator).
        /// Higher count could be achieved by adding more filters (object, tree, category, author, XOR state).
        /// </summary>
        private const Int32 POSSIBLE_TYPE_COUNT = 4;

        /// <summary>
        /// one loop pass per example file and item kind combination: 20 * 4 = 80
        /// </summary>
        private const Int32 TOTAL_COUNT = FILE_COUNT * ITEM_KIND_COUNT;

        /// <summary>
        /// returns all example file names and full text in a dictionary
        /// </summary>
        /// <returns>all SQL commands supporting searches</returns>
        public static Dictionary<String, String> GetExampleViewArgsCommands()
        {
            // File names are the keys, and a duplicate name throws on Add.
            Dictionary<String, String> toReturn = new Dictionary<String, String>();

            /* produces too many variables to get through conveniently with linq loop (3 bool, 1 enum, 3*2 case list contains, must loop count determined constants
             * and in case of filter, there is a dependent case as well)
             * Let's try a complicated for loop and a count constant per variable as filter. At least 5 times. The hierarchy case might need its own counter*/
            CultureInfo culture = CultureInfo.GetCultureInfo(1033);
            // These identifiers are fixed for all passes, so outputs differ only by the loop
            // variables.
            HashSet<String> dbCodes = new String[] { "AT_NAME", }.ToHashSet();
            String memberID = "a364f30b-a126-4a74-9e1a-1df87f2a6074";
            Guid memberGuid = Guid.Parse(memberID);
            Guid containerID = Guid.Parse("55e193aa-b264-4d58-8243-bd5b4c9a62cd");
            String variableGuid = "0d96a3f8-0947-4de6-a44b-42404259abff";

            // This uses the same mixed-radix layout as the Find generator, but with only 5
            // attribute cases: the digits are permission (bit 0), entity (bit 1), (typeNumber / 4)
            // % 5, and typeNumber / 20. It yields 2 * 2 * 5 = 20, which must equal FILE_COUNT, or
            // names repeat and Add throws. Divisors 2 and 4 are written literally, so changing
            // PERMISSION_TYPE_COUNT or ENTITY_TYPE_COUNT does not change the decoding.
            for (Int32 typeNumber = 0; typeNumber < ExampleViewArgsCommandGenerator.TOTAL_COUNT; typeNumber++)
            {

                // Even typeNumber gives Open and odd gives Read.
                PermissionType permissionType = (typeNumber % 2) == 0 ? PermissionType.OpenElement : PermissionType.ShowElement;
                // TryParse of an integer's own string always succeeds. Even typeNumber / 2 selects
                // IItem, and odd leaves null with no type restriction.
                IEnumerable<Type> entityTypes = Int32.TryParse(typeNumber / 2 + String.Empty, out var result) && ((result % 2) == 0)
                    ? typeof(IItem).YieldThis()
                    : null;
                // The type is ViewAttributeFilter, so a keyword filter case cannot be added here
                // without widening it.
                ViewAttributeFilter filter = null;
                IEnumerable<OrderByAttribute> orderBy;

                //you can mix the PermissionType stuff with state filter and state order by attribute (GetFilename output needs to get additional attributes)
                switch ((typeNumber / 4) % ATTRIBUTE_COUNT)
                {
                    // Cases 0 to 3 combine AT_NAME or MULTILINETEXT with Equal or IsNull. Digit 4
                    // falls to the default, which has no ordering and no filter.
                    case 0:
                        orderBy = new OrderByAttribute("AT_NAME", true, AttributeDataType.SingleLineText, false).YieldThis();
                        filter = new ViewAttributeFilter("AT_NAME", "example", ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
                        break;
                    case 1:
                        orderBy = new OrderByAttribute("AT_NAME", true, AttributeDataType.SingleLineText, false).YieldThis();
                        filter = new ViewAttributeFilter("AT_NAME", null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace);
                        break;
                    case 2:
                        orderBy = new OrderByAttribute("ATX_VALUE_MULTILINETEXT", true, AttributeDataType.MultiLineText, false).YieldThis();
                        filter = new ViewAttributeFilter("ATX_VALUE_MULTILINETEXT", "example", ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
                        break;
                    case 3:
                        orderBy = new OrderByAttribute("ATX_VALUE_MULTILINETEXT", true, AttributeDataType.MultiLineText, false).YieldThis();
                        filter = new ViewAttributeFilter("ATX_VALUE_MULTILINETEXT", null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace);
                        break;
                    default:
                        // The filter remains null, so the name has no order or filter suffix.
                        orderBy = Enumerable.Empty<OrderByAttribute>();
                        break;
                }

                //alternatively use state (IsItem, IsObject)
                IEnumerable<ItemKind> itemKinds = new List<ItemKind?>
                {
                    //three states (null = all without states for efficient paging, state = yes, state = no)
                    ((typeNumber / FILE_COUNT) % ITEM_KIND_COUNT).In(0, 1) ? ItemKind.OBJ : default(ItemKind?),
                    ((typeNumber / FILE_COUNT) % ITEM_KIND_COUNT).In(0, 2) ? ItemKind.TXT : default(ItemKind?),
                    (typeNumber / FILE_COUNT) % ITEM_KIND_COUNT == 3 ? ItemKind.CXN : default(ItemKind?),
                }.OfType<ItemKind>();

                //page
                Paging paging = new Paging() { Page = 2, PageSize = 50, };

                //hierarchy translates to IsStructure state
                Hierarchy hierarchy = itemKinds.Contains(ItemKind.CXN) ? new Hierarchy { Name = "Processes" } : null;

                //combine four build operations to a build query (Find): two of those are optional (culture, permissions), one mandatory (orderBy), and one bidirectional (filter, may be null) 
                //(Get has none and Filter one mandatory) => API function builds view (unordered list of entities)
                //one of them is exclusively determining the number of outputs when set!! useless on Filter
                //rather than iterating through permutations of bool, one field per bool suffices with a null check (4 interdependent case)
                ViewArgsCommandBuilder.GetViewArgsSearchCommand(
                    new EntityViewQuery(orderBy, paging, entityTypes, null, filter, culture, itemKinds, null, default(LastVersionStrategy), permissionType, hierarchy),
                    variableGuid, dbCodes, memberID, true, memberGuid, containerID, Role.Administrator, out DbEntity _, out Boolean _, out Boolean _,
                    out String commandAsString);

                //remove weird indentation from the interpolated multi-line string
                commandAsString = Regex.Replace(commandAsString, $"^ {{{28}}}", String.Empty,
                    RegexOptions.Multiline); //whitespaces to remove
                // The first pattern expands to "^ {28}" and removes exactly 28 leading spaces per
                // line. This one merges consecutive blank CRLF lines into a single break.
                commandAsString = Regex.Replace(commandAsString, @"\r\n([ \t]*\r\n)+",
                    "\r\n"); //more than one whitespace row at once

                //Write the command content and indicate the type with a filename
                String filename =
                    $"{Enum.GetName(typeof(PermissionType), permissionType)}{(entityTypes.IsEmpty() == false ? $"_{entityTypes.First().Name}" : String.Empty)}{(orderBy.IsEmpty() == false ? $"_{orderBy.FirstOrDefault().AttributeType}" : String.Empty)}{(filter == null ? String.Empty : $"_{filter.Key}")}{(filter == null ? String.Empty : $"_{Enum.GetName(typeof(ViewAttributeFilter.ViewAttributeFilterOperator), filter.Operator)}")}{(itemKinds.IsEmpty() == false ? $"_{String.Join("+", itemKinds.Select(k => Enum.GetName(typeof(ItemKind), k)))}" : String.Empty)}";
                // The header lists the settings as SQL line comments, so the file remains
                // executable as a query script.
                String contentAs = $"--PermissionType: {Enum.GetName(typeof(PermissionType), permissionType)}{Environment.NewLine}" +
                                   $"--EntityType: {entityTypes?.FirstOrDefault()?.Name}{Environment.NewLine}" +
                                   $"--OrderByType: {orderBy.FirstOrDefault()?.AttributeType}{Environment.NewLine}" +
                                   $"--AttributeFilter: {filter?.Key}" +
                                   $" Operator: {(filter == null ? string.Empty : Enum.GetName(typeof(ViewAttributeFilter.ViewAttributeFilterOperator), filter.Operator))}" +
                                   $"{Environment.NewLine}--KindFilter: {string.Join("+", itemKinds.Select(k => Enum.GetName(typeof(ItemKind), k)))}";

                // For example, typeNumber 45 gives Read, no entity type (45 / 2 = 22 is even, so
                // actually IItem), case (45 / 4) % 5 = 1 (AT_NAME IsNull) and kind set 2
                // (Deleted).
                toReturn.Add(filename, $"{contentAs}{Environment.NewLine}{commandAsString}");
            }

            // The result always holds TOTAL_COUNT (80) entries when no name collides.
            return toReturn;
        }
    }
}
