/*
 * Holds the string identifiers for arrow (line-end) styles, each under a constant whose name
 * describes shape, fill and size. Code that reads or writes arrow types matches on these values.
 * It is the value, not the constant name, that must agree with the exchanged data. The constants
 * carry no logic and no links between them.
 */
using System.Xml.Serialization;
using DorlaNia.Common.AmlSerialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Plugin.AmlSerialization.Properties;





namespace DorlaNia.Common.AmlSerialization
{
    /// <summary>
    /// Each value is a const, so it is copied into calling code at compile time. Changing a value
    /// here takes effect only after the code that uses it is rebuilt.
    /// </summary>
    internal static class AmlArrowTypeStrings
    {
        /// <summary>
        /// Pfeile
        /// </summary>
        internal const string ST_ARROW_WHITE_FILLED_CLOSED_BIG_ARROW = "ST_ARR_GNRL";
        /// <summary>
        /// Values follow several spelling schemes, such as short codes, numbered ST_ARROW_n codes
        /// and descriptive codes. A value therefore cannot be derived from the constant name and
        /// must be copied exactly.
        /// </summary>
        internal const string ST_ARROW_BLACK_FILLED_DIAMOND = "ST_ARR_DIAM";
        internal const string ST_ARROW_WHITE_FILLED_BLACK_DIAMOND = "ST_AGGREG";
        /// <summary>
        /// The numbers in the ST_ARROW_n values do not follow the order of the constants, as in 16,
        /// 23, 15 here. Look a style up by its exact value, not by position.
        /// </summary>
        internal const string ST_ARROW_FILLED_BIG_CIRCLE = "ST_ARROW_16";
        internal const string ST_ARROW_GREY_FILLED_BIG_CIRCLE = "ST_ARROW_23";
        internal const string ST_ARROW_STROKED_BIG_CIRCLE = "ST_ARROW_15";
        internal const string ST_ARROW_FILLED_BIG_RHOMB = "ST_ARROW_18";
        internal const string ST_ARROW_GREY_FILLED_BIG_RHOMB = "ST_ARROW_17";
        internal const string ST_ARROW_STROKED_BIG_RHOMB = "ST_ARROW_20";
        internal const string ST_ARROW_WHITE_FILLED_BIG_RHOMB = "ST_ARROW_19";
        internal const string ST_ARROW_FILLED_CLOSED_DOUBLEARROW = "ST_ARROW_5";
        internal const string ST_ARROW_GREY_FILLED_CLOSED_DOUBLEARROW = "ST_ARROW_4";
        internal const string ST_ARROW_WHITE_FILLED_CLOSED_DOUBLEARROW = "ST_ARROW_24";
        internal const string ST_ARROW_STROKED_CLOSED_DOUBLE_ARROW = "ST_ARROW_9";
        internal const string ST_ARROW_FILLED_CLOSED_DOVETAIL = "ST_ARROW_7";
        internal const string ST_ARROW_GREY_FILLED_CLOSED_DOVETAIL = "ST_ARROW_3";
        internal const string ST_ARROW_FILLED_CLOSED_MEDIUM_ARROW = "ST_ARROW_6";
        internal const string ST_ARROW_GREY_FILLED_CLOSED_MEDIUM_ARROW = "ST_ARROW_1";
        internal const string ST_ARROW_STROKED_CLOSED_MEDIUM_ARROW = "ST_ARROW_8";
        internal const string ST_ARROW_EMPTY_CLOSED_PENNANT = "ST_ARROW_14";
        internal const string ST_ARROW_FILLED_CLOSED_PENNANT = "ST_ARROW_13";
        internal const string ST_ARROW_GREY_FILLED_CLOSED_PENNANT = "ST_ARROW_12";
        internal const string ST_ARROW_FILLED_CLOSED_OVERLAPPING_DOUBLE_ARROW = "ST_ARROW_10";
        internal const string ST_ARROW_WHITE_FILLED_CLOSED_OVERLAPPING_DOUBLE_ARROW = "ST_ARROW_11";
        internal const string ST_ARROW_WHITE_FILLED_MEDIUM_CIRCLE = "ST_ARROW_EMPTY_CIRCLE";
        internal const string ST_ARROW_BLACK_FILLED_SMALL_CIRCLE = "ST_ARROW_FILLED_CIRCLE";
        internal const string ST_ARROW_OPEN_BIG_ARROW = "ST_ARROW_2";
        internal const string ST_ARROW_WHITE_FILLED_BIG_CLOSED_DOVETAIL = "ST_ARROW_21";
        internal const string ST_ARROW_STROKED_BIG_CLOSED_DOVETAIL = "ST_ARROW_22";
        internal const string ST_ARROW_FILLED_CLOSED_SMALL_ARROW = "ST_ARROW_FILLED_PNT";
        internal const string ST_ARROW_WHITE_FILLED_CLOSED_SMALL_ARROW = "ST_ARROW_FILLED_PNT_WHITE";
        internal const string ST_ARROW_OPEN_SMALL_ARROW = "ST_ARROW_SMPL_PNT";
        internal const string ST_ARROW_OPEN_SMALL_DOUBLE_ARROW = "ST_ARROW_DOUBLE_PNT";
        /// <summary>
        /// Unbestimmte Pfeilart, der Arrowtype bestimmt sich nach Methode
        /// </summary>
        internal const string ST_ARROW_BY_METHOD = "0";
        /// <summary>
        /// This value and ST_ARROW_BY_METHOD are numeric strings, so they are matched as text. A
        /// number written differently, for example with a leading zero, will not equal them.
        /// </summary>
        internal const string ST_ARROW_NOTHING = "65535";
        internal const string ST_ARROW_BPMN_MESSAGE_FLOW = "ST_BPMN_MESSAGE_FLOW";
        internal const string ST_ARROW_IEF_1 = "ST_ARROW_IEF_1";
        internal const string ST_ARROW_IEF_C = "ST_ARROW_IEF_C";
        /// <summary>
        /// Names and values differ here: ST_ARROW_IEF_N holds "ST_ARROW_IEF_2", while
        /// ST_ARROW_IEF_1N holds "ST_ARROW_IEF_N". Choose the constant by the value the data uses.
        /// </summary>
        internal const string ST_ARROW_IEF_N = "ST_ARROW_IEF_2";
        internal const string ST_ARROW_IEF_1N = "ST_ARROW_IEF_N";
        internal const string ST_ARROW_IEF_CN = "ST_ARROW_IEF_CN";


        /// <summary>
        /// These four share the ST_SAP_ARROW_ prefix and differ only by a colour suffix.
        /// </summary>
        internal const string ST_ARROW_BOLD_ORANGE_OPEN_ARROW = "ST_SAP_ARROW_ORANGE";
        internal const string ST_ARROW_BOLD_GREEN_OPEN_ARROW = "ST_SAP_ARROW_GREEN";
        internal const string ST_ARROW_BOLD_LIGHTBLUE_OPEN_ARROW = "ST_SAP_ARROW_LIGHT_BLUE";
        internal const string ST_ARROW_BOLD_BLUE_OPEN_ARROW = "ST_SAP_ARROW_BLUE";
    }
}
