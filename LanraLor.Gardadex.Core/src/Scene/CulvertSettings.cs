using System;

namespace LanraLor.Gardadex.Core.Scene
{
    /// <summary>
    /// Culvert dimensions in the active drawing units. Modern input is an inside diameter plus wall
    /// thickness; <see cref="FromLegacyOutsideAndInside"/> preserves pre-release outside/inside selections.
    /// </summary>
    public sealed record CulvertSettings
    {
        /// <summary>
        /// This field is set only for legacy solids (ID 0); its presence is what makes
        /// IsLegacySolid true.
        /// </summary>
        private readonly double? legacyOutsideDiameter;

        /// <summary>Inside diameter of the pipe.</summary>
        public double InsideDiameter { get; }
        public double WallThickness { get; }
        public double UnitsPerMetre { get; }
        public bool IsLegacySolid => legacyOutsideDiameter.HasValue;

        /// <summary>
        /// Actual outside diameter. Legacy solids keep their original outside diameter so that v2 persistence can
        /// reject them explicitly instead of inventing a nonzero wall thickness.
        /// </summary>
        public double OutsideDiameter => legacyOutsideDiameter ?? InsideDiameter + 2d * WallThickness;

        private CulvertSettings(double insideDiameter, double wallThickness, double unitsPerMetre,
            double? legacyOutsideDiameter)
        {
            InsideDiameter = insideDiameter; WallThickness = wallThickness;
            UnitsPerMetre = unitsPerMetre; this.legacyOutsideDiameter = legacyOutsideDiameter;
        }

        public static CulvertSettings FromInsideAndWall(double insideDiameter, double wallThickness,
            double unitsPerMetre = 1)
        {
            var settings = new CulvertSettings(insideDiameter, wallThickness, unitsPerMetre, null);
            settings.Validate(); return settings;
        }

        /// <summary>Imports a pre-release document without changing the solid's effective external diameter.</summary>
        public static CulvertSettings FromLegacyOutsideAndInside(double outsideDiameter, double insideDiameter,
            double unitsPerMetre = 1)
        {
            if (!Finite(outsideDiameter) || !Finite(insideDiameter) || !Finite(unitsPerMetre) || unitsPerMetre <= 0
                || outsideDiameter <= 1e-5 * unitsPerMetre || insideDiameter < 0 || insideDiameter >= outsideDiameter)
            { throw new ArgumentException(
                "Legacy culvert requires finite drawing units, OD > 0, and 0 <= ID < OD."); }
            // An ID of 0 has no wall to derive, so the OD is kept as a legacy solid; otherwise the
            // wall is (OD-ID)/2, e.g. OD 0.7 and ID 0.6 give 0.05.
            return insideDiameter == 0
                ? new CulvertSettings(0, 0, unitsPerMetre, outsideDiameter)
                : FromInsideAndWall(insideDiameter, (outsideDiameter - insideDiameter) / 2, unitsPerMetre);
        }

        /// <summary>Returns the reviewed v2 JSON wire dimensions, rejecting unrepresentable legacy solids.</summary>
        public (double InsideDiameterMetres, double WallThicknessMetres) ToV2Dimensions()
        {
            // Legacy solids carry only an OD and cannot be expressed as an inside diameter plus
            // wall.
            if (IsLegacySolid)
            { throw new InvalidOperationException(
                "Legacy solid culverts require an explicit positive inside diameter and wall thickness before v2 persistence."); }
            // The dimensions are converted from drawing units to metres by dividing by
            // UnitsPerMetre.
            return (InsideDiameter / UnitsPerMetre, WallThickness / UnitsPerMetre);
        }

        public void Validate()
        {
            // OutsideDiameter is derived, so this also catches a sum that overflows to infinity.
            if (!Finite(UnitsPerMetre) || UnitsPerMetre <= 0 || !Finite(OutsideDiameter)
                || OutsideDiameter <= 1e-5 * UnitsPerMetre)
            { throw new ArgumentException(
                "Culvert requires finite drawing units and outside diameter greater than zero."); }
            if (IsLegacySolid)
            {
                // Legacy solids must keep both stored dimensions at zero, since the OD alone
                // describes them.
                if (InsideDiameter != 0 || WallThickness != 0)
                { throw new ArgumentException("Legacy solid culvert dimensions are invalid."); }
            }
            else if (!Finite(InsideDiameter) || !Finite(WallThickness)
                || InsideDiameter <= 0 || WallThickness <= 0)
            { throw new ArgumentException(
                "Culvert requires finite positive inside diameter and wall thickness."); }
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
