/*
 * Turns an ArrowheadType value into a new Arrowhead by choosing four settings, namely size,
 * symmetry, cap figure and line type, while the pen color, pen width factor and brush color are
 * handed through unchanged. The single method is a stateless lookup with one switch and one
 * constructor call per branch, so calls may come in any order. The isStart flag changes the result
 * only for DIRWAVE_UP, DIRWAVE_DOWN and OPENSQUARE, where it picks a start-side or end-side
 * unsymmetric cap. Any value without its own case, NOTHING included, yields a cap with the NOTHING
 * figure.
 */
namespace Evvitor.Base.Canvas.Utilities
{
    using System.Drawing;
    using Evvitor.Base.Framework;

    /// <summary>
    /// Has no fields, so nothing is cached between calls and each call constructs a new Arrowhead.
    /// </summary>
    internal static class ArrowheadFactory
    {
        #region Methods (1)

        // Internal Methods (1) 

        internal static Arrowhead CreateSymbolCap(
            ArrowheadType arrowType,
            Color penColor,
            float penWidthFactor,
            Color brushColor,
            bool isStart)
        {
            // Starts as null, but every case, including default, assigns a constructed Arrowhead
            // before its break, so the method never returns null.
            Arrowhead result = null;
            // Every branch passes penColor, penWidthFactor and brushColor in the same positions;
            // only the first four arguments vary. Many enum values map to the same four settings,
            // so the cap is decided by size, symmetry, figure and line type rather than by which
            // enum value was asked for, and a change meant for one value must be made in that
            // value's own case.
            switch (arrowType)
            {
                // ARROW is the medium ARROW figure with a thin line; OPENEQARROW uses the same
                // figure at BIG size, and ALTTHICKBARB uses it at BIG size with a THICK line.
                case ArrowheadType.ARROW:
                    // The constructor takes size, symmetry, figure and line type, then pen color,
                    // pen width factor and brush color; every case below keeps this order.
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.ARROW,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // DIAMOND is the only case passing LineType.NONE; apart from that it matches
                // NOENTRY, a medium TRIANGLE.
                case ArrowheadType.DIAMOND:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.TRIANGLE,
                        Arrowhead.LineType.NONE,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // DOUBLEARROW is the only case using the DOUBLEARROW figure.
                case ArrowheadType.DOUBLEARROW:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOUBLEARROW,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // TINYDIAMOND passes BIG size and the DIAMOND figure, exactly the arguments
                // FILLEDSQUARE passes, so the two currently build their caps from the same
                // settings.
                case ArrowheadType.TINYDIAMOND:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DIAMOND,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // TINYDOT is the only case using SizeType.SMALL; the CIRCLE figure also appears at
                // MEDIUM for DOT and at BIG for FILLEDDOT, FILLEDEQDOT and FILLEDEQDIAMOND2, so
                // these cases differ only in size.
                case ArrowheadType.TINYDOT:
                    result = new Arrowhead(
                        Arrowhead.SizeType.SMALL,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.CIRCLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // DOT is the one CIRCLE case at MEDIUM size, so dot caps can be changed here
                // without touching the small or big circles.
                case ArrowheadType.DOT:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.CIRCLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // DOUBLEBAR through ARROWONARROW each use a figure that no other case uses, all at
                // MEDIUM size with a symmetric shape and a thin line.
                case ArrowheadType.DOUBLEBAR:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOUBLELINE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // DOUBLEBARONDOT and ARROWONDOT are the two cases whose figure name joins a circle
                // with another mark.
                case ArrowheadType.DOUBLEBARONDOT:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOUBLELINEANDCIRCLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // ARROWONBAR, ARROWONDOT and ARROWONARROW all use REVERSEARROW-based figures with
                // identical size, symmetry and line, so only the figure tells them apart.
                case ArrowheadType.ARROWONBAR:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.REVERSEARROWANDLINE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                case ArrowheadType.ARROWONDOT:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.REVERSEARROWANDCIRCLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                case ArrowheadType.ARROWONARROW:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.REVERSEARROW,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDBLACKDIAMOND passes BIG, TRIANGLE and THIN, the same arguments as
                // FILLEDEQARROW and FILLEDARROW, so the three build their caps from the same
                // settings.
                case ArrowheadType.FILLEDBLACKDIAMOND:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.TRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDSQUARE mirrors TINYDIAMOND's arguments; editing one leaves the other as it
                // was, so change both only if both are meant to change.
                case ArrowheadType.FILLEDSQUARE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DIAMOND,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDDOT is the plain BIG CIRCLE, shared with FILLEDEQDOT and FILLEDEQDIAMOND2;
                // FILLEDBLACKDOT instead uses the STROKEDCIRCLE figure.
                case ArrowheadType.FILLEDDOT:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.CIRCLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDEQARROW is one of the three BIG TRIANGLE cases, see FILLEDBLACKDIAMOND.
                case ArrowheadType.FILLEDEQARROW:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.TRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // OPENEQARROW is the BIG, thin-lined form of the ARROW figure, between ARROW at
                // medium size and ALTTHICKBARB with a thick line.
                case ArrowheadType.OPENEQARROW:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.ARROW,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDTRIANGLE passes the DOVETAIL figure at BIG size, as do FILLEDDOVETAIL and
                // FILLEDEQDOVETAIL; FILLEDBLACKARROW uses the STROKEDDOVETAIL variant instead.
                case ArrowheadType.FILLEDTRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOVETAIL,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDDOUBLETRIANGLE, FILLEDDOUBLEARROW and CLOSEDWINAGR all pass BIG with
                // DOUBLETRIANGLE; the STROKEDDOUBLETRIANGLE and OVERLAPDOUBLETRIANGLE figures
                // belong to other cases.
                case ArrowheadType.FILLEDDOUBLETRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOUBLETRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Same arguments as FILLEDDOUBLETRIANGLE above.
                case ArrowheadType.FILLEDDOUBLEARROW:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOUBLETRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Third BIG TRIANGLE case, alongside FILLEDBLACKDIAMOND and FILLEDEQARROW.
                case ArrowheadType.FILLEDARROW:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.TRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Same arguments as FILLEDTRIANGLE and FILLEDEQDOVETAIL.
                case ArrowheadType.FILLEDDOVETAIL:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOVETAIL,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDBLACKTRIANGLE uses one of the five STROKED figures; each of
                // STROKEDTRIANGLE, STROKEDDOUBLETRIANGLE, STROKEDCIRCLE, STROKEDRHOMB and
                // STROKEDDOVETAIL appears in exactly one case, always at BIG size with a thin
                // line.
                case ArrowheadType.FILLEDBLACKTRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.STROKEDTRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Stroked counterpart of the DOUBLETRIANGLE figure used by FILLEDDOUBLETRIANGLE.
                case ArrowheadType.FILLEDBLACKDOUBLETRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.STROKEDDOUBLETRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // DOUBLECLOSEDTRIANGLE and CLOSEDTRIANGLE both pass OVERLAPDOUBLETRIANGLE at BIG
                // size and are the only users of that figure.
                case ArrowheadType.DOUBLECLOSEDTRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.OVERLAPDOUBLETRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Identical arguments to DOUBLECLOSEDTRIANGLE above.
                case ArrowheadType.CLOSEDTRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.OVERLAPDOUBLETRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // DIRWAVE_UP is one of the three cases that read isStart. Both branches keep a
                // MEDIUM TRIANGLE with a thin line and differ only in symmetry: true gives
                // UNSYMMETRIC_START and false gives UNSYMMETRIC_END, so the caller has to say
                // which end of the line the cap belongs to.
                case ArrowheadType.DIRWAVE_UP:
                    // Example: a cap requested for the far end of a line, with isStart false,
                    // skips this branch and gets UNSYMMETRIC_END with the same TRIANGLE figure and
                    // MEDIUM size.
                    if (isStart)
                    {
                        result = new Arrowhead(
                            Arrowhead.SizeType.MEDIUM,
                            Arrowhead.SymmetryType.UNSYMMETRIC_START,
                            Arrowhead.CapFigureType.TRIANGLE,
                            Arrowhead.LineType.THIN,
                            penColor,
                            penWidthFactor,
                            brushColor);
                    }
                    else
                    {
                        result = new Arrowhead(
                            Arrowhead.SizeType.MEDIUM,
                            Arrowhead.SymmetryType.UNSYMMETRIC_END,
                            Arrowhead.CapFigureType.TRIANGLE,
                            Arrowhead.LineType.THIN,
                            penColor,
                            penWidthFactor,
                            brushColor);
                    }
                    break;
                // DIRWAVE_DOWN repeats DIRWAVE_UP branch for branch, so for a given isStart the
                // two build their caps from the same arguments, and up versus down is not
                // distinguished here.
                case ArrowheadType.DIRWAVE_DOWN:
                    if (isStart)
                    {
                        result = new Arrowhead(
                            Arrowhead.SizeType.MEDIUM,
                            Arrowhead.SymmetryType.UNSYMMETRIC_START,
                            Arrowhead.CapFigureType.TRIANGLE,
                            Arrowhead.LineType.THIN,
                            penColor,
                            penWidthFactor,
                            brushColor);
                    }
                    else
                    {
                        result = new Arrowhead(
                            Arrowhead.SizeType.MEDIUM,
                            Arrowhead.SymmetryType.UNSYMMETRIC_END,
                            Arrowhead.CapFigureType.TRIANGLE,
                            Arrowhead.LineType.THIN,
                            penColor,
                            penWidthFactor,
                            brushColor);
                    }
                    break;
                // OPENSQUARE follows the same isStart rule and passes the same arguments as the
                // two DIRWAVE cases, a MEDIUM TRIANGLE with start-side or end-side symmetry.
                case ArrowheadType.OPENSQUARE:
                    if (isStart)
                    {
                        result = new Arrowhead(
                            Arrowhead.SizeType.MEDIUM,
                            Arrowhead.SymmetryType.UNSYMMETRIC_START,
                            Arrowhead.CapFigureType.TRIANGLE,
                            Arrowhead.LineType.THIN,
                            penColor,
                            penWidthFactor,
                            brushColor);
                    }
                    else
                    {
                        result = new Arrowhead(
                            Arrowhead.SizeType.MEDIUM,
                            Arrowhead.SymmetryType.UNSYMMETRIC_END,
                            Arrowhead.CapFigureType.TRIANGLE,
                            Arrowhead.LineType.THIN,
                            penColor,
                            penWidthFactor,
                            brushColor);
                    }
                    break;
                // FILLEDBLACKDOT is the one case using STROKEDCIRCLE.
                case ArrowheadType.FILLEDBLACKDOT:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.STROKEDCIRCLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Same arguments as FILLEDDOT and FILLEDEQDIAMOND2.
                case ArrowheadType.FILLEDEQDOT:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.CIRCLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // BLACKDIAMOND, STROKEDBLACKDIAMOND and FILLEDEQDIAMOND pass BIG with the RHOMB
                // figure and so build their caps from the same settings; the STROKEDRHOMB figure
                // belongs only to FILLEDBLACKDIAMOND2.
                case ArrowheadType.BLACKDIAMOND:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.RHOMB,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Same arguments as BLACKDIAMOND.
                case ArrowheadType.STROKEDBLACKDIAMOND:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.RHOMB,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDEQDIAMOND is the third RHOMB case; compare FILLEDEQDIAMOND2 further down,
                // which passes CIRCLE.
                case ArrowheadType.FILLEDEQDIAMOND:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.RHOMB,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDBLACKDIAMOND2 is the only STROKEDRHOMB case, the stroked form of the RHOMB
                // group above.
                case ArrowheadType.FILLEDBLACKDIAMOND2:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.STROKEDRHOMB,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Third DOVETAIL case, see FILLEDTRIANGLE.
                case ArrowheadType.FILLEDEQDOVETAIL:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOVETAIL,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDBLACKARROW uses STROKEDDOVETAIL, the stroked form of the DOVETAIL group.
                case ArrowheadType.FILLEDBLACKARROW:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.STROKEDDOVETAIL,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // FILLEDEQDIAMOND2 passes CIRCLE, so its settings match FILLEDDOT and FILLEDEQDOT
                // rather than FILLEDEQDIAMOND's RHOMB.
                case ArrowheadType.FILLEDEQDIAMOND2:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.CIRCLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Third DOUBLETRIANGLE case, see FILLEDDOUBLETRIANGLE.
                case ArrowheadType.CLOSEDWINAGR:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.DOUBLETRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // NOENTRY, FILLEDBLACKTHICKTRIANGLE and FILLEDTHINTRIANGLE pass the same MEDIUM,
                // TRIANGLE, THIN arguments; FILLEDTHICKTRIANGLE differs from them only by
                // LineType.MEDIUM, and DIAMOND only by LineType.NONE.
                case ArrowheadType.NOENTRY:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.TRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // ALTTHICKBARB is the only case passing LineType.THICK.
                case ArrowheadType.ALTTHICKBARB:
                    result = new Arrowhead(
                        Arrowhead.SizeType.BIG,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.ARROW,
                        Arrowhead.LineType.THICK,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Passes THIN, the same arguments as NOENTRY.
                case ArrowheadType.FILLEDBLACKTHICKTRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.TRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // The only case passing LineType.MEDIUM; otherwise it equals FILLEDTHINTRIANGLE.
                case ArrowheadType.FILLEDTHICKTRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.TRIANGLE,
                        Arrowhead.LineType.MEDIUM,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // Same arguments as NOENTRY.
                case ArrowheadType.FILLEDTHINTRIANGLE:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.TRIANGLE,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
                // NOTHING shares the default branch, so any ArrowheadType without a case of its
                // own, including a value cast from an integer outside the listed members, gets a
                // cap with the NOTHING figure instead of null.
                case ArrowheadType.NOTHING:
                default:
                    result = new Arrowhead(
                        Arrowhead.SizeType.MEDIUM,
                        Arrowhead.SymmetryType.SYMMETRIC,
                        Arrowhead.CapFigureType.NOTHING,
                        Arrowhead.LineType.THIN,
                        penColor,
                        penWidthFactor,
                        brushColor);
                    break;
            }

            // Returns the newly built cap, so the caller receives a distinct instance on every
            // call.
            return result;
        }


        #endregion Methods
    }
}
