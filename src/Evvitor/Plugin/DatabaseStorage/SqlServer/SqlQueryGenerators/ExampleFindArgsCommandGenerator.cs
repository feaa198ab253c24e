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
    public static class ExampleFindArgsCommandGenerator
    {
        /// <summary>
        /// reserves an extra variable to count the possibilities for DatbaseAttributeTypes
        /// </summary>
        private const Int32 ATTRIBUTE_COUNT = 6;

        /// <summary>
        /// let both EntityType possiblities appear equally often
        /// </summary>
        private const Int32 ENTITY_TYPE_COUNT = 2;

        /// <summary>
        /// reserve space for 24 externally stored example files
        /// </summary>
        private const Int32 FILE_COUNT = 24;

        /// <summary>
        /// let all ItemKind possibilities appear twice or three times (hierarchy work)
        /// </summary>
        private const Int32 ITEM_KIND_COUNT = 4;

        /// <summary>
        /// provide space for 2 different PermissionTypes (Search vs Read)
        /// since PermissionType is not limited to those values
        /// and could also be defined by other plugins (eg Evvitor.Processes => State)
        /// </summary>
        private const Int32 PERMISSION_TYPE_COUNT = 2;

        /// <summary>
        /// 4 strings to iterate through for every inserted Type.
        /// Achieved by combining: null vs containing value
        /// and (PermissionType.Read and page=2,pageSize=50)
        /// and (attribute and operator). The hierarchy support is coupled to item kind sets.
        /// Higher count could be achieved by adding more filters (object, tree, category, author, XOR state).
        /// </summary>
        private const Int32 POSSIBLE_TYPE_COUNT = 4;

        /// <summary>
        /// one loop pass per example file and item kind combination: 24 * 4 = 96
        /// </summary>
        private const Int32 TOTAL_COUNT = FILE_COUNT * ITEM_KIND_COUNT;

        /// <summary>
        /// returns all example file names and full text in a dictionary
        /// </summary>
        /// <returns>all SQL commands supporting searches</returns>
        public static Dictionary<String, String> GetExampleFindArgsCommands()
        {
            // Keys are the generated file names, so every pass must yield a distinct name. A
            // duplicate makes Add throw ArgumentException and aborts the whole generation.
            Dictionary<String, String> toReturn = new Dictionary<String, String>();

            /* produces too many variables to get through conveniently with linq loop (3 bool, 1 enum, 3*2 case list contains, must loop count determined constants
             * and in case of filter, there is a dependent case as well)
             * Let's try a complicated for loop and a count constant per variable as filter. At least 5 times. The hierarchy case might need its own counter*/
            CultureInfo culture = CultureInfo.GetCultureInfo(1033);
            // Every pass shares these fixed identifiers, so the generated SQL differs only by the
            // loop variables.
            HashSet<String> dbCodes = new String[] { "AT_NAME", }.ToHashSet();
            String memberID = "a364f30b-a126-4a74-9e1a-1df87f2a6074";
            Guid memberGuid = Guid.Parse(memberID);
            Guid containerID = Guid.Parse("55e193aa-b264-4d58-8243-bd5b4c9a62cd");
            String variableGuid = "0d96a3f8-0947-4de6-a44b-42404259abff";

            // Each of the 96 passes decodes typeNumber as a mixed-radix number. Bit 0 is the
            // permission, bit 1 is the entity type, (typeNumber / 4) % 6 is the attribute case,
            // and typeNumber / 24 is the item kind set. For example, 37 gives Read, IItem (37 / 2
            // = 18 is even), case 3 (MULTILINETEXT IsNull) and kind set 1 (Valid only). FILE_COUNT
            // must stay equal to PERMISSION_TYPE_COUNT * ENTITY_TYPE_COUNT * ATTRIBUTE_COUNT (2 *
            // 2 * 6 = 24). Otherwise attribute cases repeat inside a block, file names collide,
            // and Dictionary.Add throws.
            for (Int32 typeNumber = 0; typeNumber < ExampleFindArgsCommandGenerator.TOTAL_COUNT; typeNumber++)
            {
                // Even typeNumber gives Open and odd gives Read. This is the fastest-changing
                // digit, so neighbouring files differ only in permission.
                PermissionType permissionType = (typeNumber % PERMISSION_TYPE_COUNT) == 0 ? PermissionType.OpenElement : PermissionType.ShowElement;
                // The integer always round-trips through its string, so TryParse always succeeds.
                // Only the parity of typeNumber / 2 decides: even gives IItem, odd leaves
                // entityTypes null with no type restriction.
                IEnumerable<Type> entityTypes = Int32.TryParse(typeNumber / PERMISSION_TYPE_COUNT + String.Empty, out var result) && ((result % ENTITY_TYPE_COUNT) == 0)
                    ? typeof(IItem).YieldThis()
                    : null;
                ViewFilter filter = null;
                IEnumerable<OrderByAttribute> orderBy;

                //you can mix the PermissionType stuff with state filter and state order by attribute (GetFilename output needs to get additional attributes)
                switch ((typeNumber / (PERMISSION_TYPE_COUNT * ENTITY_TYPE_COUNT)) % ATTRIBUTE_COUNT)
                {
                    // The digit runs 0 to 5 in each block of 24. Cases 0 to 4 pair an order-by
                    // with a filter, and the default (5) has neither, which gives a baseline query
                    // with no filter and no ordering.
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
                    case 4:
                        orderBy = new OrderByAttribute("AT_NAME", true, AttributeDataType.SingleLineText, false).YieldThis();
                        // This is the only keyword filter. It shows up in the name as _AT_NAME
                        // through keywordState, not attributeState, which keeps it apart from case
                        // 0.
                        filter = ViewAttributeKeywordFilter.Create(null, "AT_NAME".YieldThis(), "example".YieldThis());
                        break;
                    default:
                        // The filter stays null here, so the name carries no filter or order
                        // suffix.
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

                //combine four (could be five) build operations to a build query (Find):
                //three are optional (culture, permissionType , page), two mandatory (orderBy, filter (may be null)) 
                //(Get has none and Filter two mandatory) => API function builds view (unordered list of entities)
                //two of them are producing more output than with a null-value (filter, page) when set!
                //the two optional with lower output (culture, permission) and all mandatory should be tested foremost for a power combination count           
                //entity types and item kinds have significant impact on permission commands, 
                //but permissions and cultures only need a state of the common command variables (namely culture, state, entity) 
                //yet they werent tested when type and kind state remains like page, filter
                FindArgsBuilder findArgsBase = new FindArgsBuilder(null).OrderBy(orderBy)
                    .WithPaging(permissionType == PermissionType.ShowElement && (itemKinds.Count() == 1) ? paging : null)
                    .AppendEntityTypes(entityTypes)
                    .Filter(filter)
                    .WithCulture(culture)
                    .WithItemKinds(itemKinds)
                    .WithPermissionType(permissionType);

                //hierarchy is not optional by itSELF and translates to IsStructure state, thus it can only be combined with null 
                //tested in a switch function above to avoid redundancy
                if (itemKinds.Contains(ItemKind.CXN))
                {
                    // A hierarchy is attached only for kind set 3, the Structure-only set. It is
                    // added after the builder chain because it depends on the computed item kinds.
                    findArgsBase = findArgsBase.WithHierarchy(new Hierarchy { Name = "Processes" });
                }

                // This copy is what the name and header use, and it is always equal to
                // permissionType.
                PermissionType permission = permissionType;

                //Generate the command
                //arbitrary guids are defined as in the command actual tests '*.UnitTest'
                FindArgsCommandBuilder.GetFindArgsSearchCommand(findArgsBase, variableGuid,
                    dbCodes, memberID, true, memberGuid, containerID, Role.Administrator, out DbEntity _, out Boolean _, out Boolean _,
                    out String commandAsString);

                //remove weird indentation from the interpolated multi-line string
                commandAsString = Regex.Replace(commandAsString, $"^ {{{28}}}", String.Empty,
                    RegexOptions.Multiline); //whitespaces to remove for each line
                // The first pattern expands to "^ {28}" and strips exactly 28 leading spaces per
                // line; shorter indents are left unchanged. This pattern then collapses runs of
                // blank or whitespace-only CRLF lines into one line break. Lone LF line breaks are
                // not matched.
                commandAsString = Regex.Replace(commandAsString, @"\r\n([ \t]*\r\n)+",
                    "\r\n"); //more than one whitespace row at once

                //remove to be added empty List signs, when no attribute/code/entityType filter exists
                String orderByState = orderBy.IsEmpty() == false ? $"_{orderBy.FirstOrDefault()?.AttributeType}" : String.Empty;
                // The suffix order here (permission, entity, order-by, attribute/operator,
                // keyword, kinds) must keep every combination distinct. It has to stay in step
                // with the switch cases.
                String attributeState = filter is ViewAttributeFilter vafilter ? $"_{vafilter.Key}_{Enum.GetName(typeof(ViewAttributeFilter.ViewAttributeFilterOperator), vafilter.Operator)}" : String.Empty;
                String keywordState = filter is ViewAttributeKeywordFilter keywordFilter ? $"_{keywordFilter.Keys.FirstOrDefault()}" : String.Empty;
                String entityTypeState = entityTypes.IsEmpty() == false ? $"_{entityTypes.First().Name}" : String.Empty;
                String kindState = itemKinds.IsEmpty() == false ? $"_{String.Join("+", itemKinds.Select(k => Enum.GetName(typeof(ItemKind), k)))}" : String.Empty;

                //Write the command with content
                String filename =
                    $"{Enum.GetName(typeof(PermissionType), permission)}{entityTypeState}{orderByState}{attributeState}{keywordState}{kindState}";
                // The header lists the settings as SQL line comments, so the stored text stays
                // runnable as a script.
                String contentAs = $"--PermissionType: {Enum.GetName(typeof(PermissionType), permission)}{Environment.NewLine}" +
                                   $"--EntityType: {entityTypes?.FirstOrDefault()?.Name}{Environment.NewLine}" +
                                   $"--OrderByType: {orderBy.FirstOrDefault()?.AttributeType}{Environment.NewLine}" +
                                   $"--AttributeFilter: {(filter as ViewAttributeFilter)?.Key}" +
                                   $" Operator: {(filter is ViewAttributeFilter f1 ? Enum.GetName(typeof(ViewAttributeFilter.ViewAttributeFilterOperator), f1.Operator) : string.Empty)}" +
                                   $"{(filter is ViewAttributeKeywordFilter f2 ? Environment.NewLine + "--KeyWordFilter: " + f2.Keys.FirstOrDefault() : string.Empty)}{Environment.NewLine}" +
                                   $"--KindFilter: {string.Join("+", itemKinds.Select(k => Enum.GetName(typeof(ItemKind), k)))}";

                // For example, typeNumber 37 yields a Read file restricted to IItem, sorted and
                // filtered on MULTILINETEXT IsNull, for Valid items, with page 2 of size 50.
                toReturn.Add(filename, $"{contentAs}{Environment.NewLine}{commandAsString}");
            }

            // There is one entry per pass, so the count is TOTAL_COUNT (96).
            return toReturn;
        }
    }
}
