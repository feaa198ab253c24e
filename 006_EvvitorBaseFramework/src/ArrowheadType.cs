namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Defines the arrowhead types of a connection.
    /// </summary>
    public enum ArrowheadType
    {
        /// <summary>
        /// Values are stored numerically, so existing numbers must not change; ByMethod is zero and
        /// thus the default.
        /// </summary>
        ByMethod = 0,
        None = 1,
        OpenSmallArrow = 2,
        FilledClosedSmallArrow = 3,
        OpenSmallDoubleArrow = 4,
        WhiteFilledBlackDiamond = 5,
        BlackFilledSmallCircle = 6,
        WhiteFilledMediumCircle = 7,
        /// <summary>
        /// The IEF entries are kept under their short names as they stand.
        /// </summary>
        IEF_1 = 8,
        IEF_C = 9,
        IEF_1N = 10,
        IEF_CN = 11,
        IEF_N = 12,
        WhiteFilledClosedBigArrow = 13,
        BlackFilledDiamond = 14,
        BpmnMessageFlow = 15,
        GreyFilledClosedMediumArrow = 16,
        OpenBigArrow = 17,
        GreyFilledClosedDovetail = 18,
        GreyFilledClosedDoubleArrow = 19,
        FilledClosedDoubleArrow = 20,
        FilledClosedMediumArrow = 21,
        FilledClosedDovetail = 22,
        StrokedClosedMediumArrow = 23,
        StrokedClosedDoubleArrow = 24,
        FilledClosedOverlappingDoubleArrow = 25,
        WhiteFilledClosedOverlappingDoubleArrow = 26,
        GreyFilledClosedPennant = 27,
        FilledClosedPennant = 28,
        EmptyClosedPennant = 29,
        StrokedBigCircle = 30,
        FilledBigCircle = 31,
        GreyFilledBigRhomb = 32,
        FilledBigRhomb = 33,
        WhiteFilledBigRhomb = 34,
        StrokedBigRhomb = 35,
        WhiteFilledBigClosedDovetail = 36,
        StrokedBigClosedDovetail = 37,
        GreyFilledBigCircle = 38,
        WhiteFilledClosedDoubleArrow = 39,
        BoldBlueOpenArrow = 40,
        BoldGreenOpenArrow = 41,
        BoldLightBlueOpenArrow = 42,
        BoldOrangeOpenArrow = 43,
        WhiteFilledClosedSmallArrow = 44
    }
}
