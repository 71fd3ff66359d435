using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraLor.Gardadex.Core.Scene
{
    /// <summary>Dimensions of a live bollard: visible drawing height is above the picked grade.</summary>
    public sealed record BollardSettings(double Height, double Diameter, double Embedment, double UnitsPerMetre = 1)
    {
        /// <summary>Foundation is 76.2 mm larger in diameter, scaled to drawing units.</summary>
        public double FoundationDiameter => Diameter + 0.0762 * UnitsPerMetre;
        public double FoundationDepth => Embedment;
        /// <summary>
        /// The foundation rises 0.05 m above grade; with UnitsPerMetre 1000 that is 50 units.
        /// </summary>
        public double FoundationProjection => 0.05 * UnitsPerMetre;

        /// <summary>
        /// With unitsPerMetre 1000: height 900, diameter 150, embedment 250, foundation diameter
        /// 226.2.
        /// </summary>
        public static BollardSettings Defaults(double unitsPerMetre = 1) =>
            new(0.9 * unitsPerMetre, 0.15 * unitsPerMetre, 0.25 * unitsPerMetre, unitsPerMetre);

        /// <summary>Rejects dimensions that could not be rendered.</summary>
        public void Validate()
        {
            // The diameter must exceed 1e-5 m in drawing units (0.01 at 1000 units per metre);
            // zero embedment is allowed, which gives the foundation zero depth.
            if (!Finite(Height) || !Finite(Diameter) || !Finite(Embedment) || !Finite(UnitsPerMetre)
                || UnitsPerMetre <= 0 || Height <= 0 || Diameter <= 1e-5 * UnitsPerMetre
                || Embedment < 0)
            { throw new ArgumentException(
                "Bollard height, diameter and embedment must be finite drawing-unit dimensions."); }
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>One concentric solid of a live bollard assembly on a stable drawing layer.</summary>
    public sealed record BollardPart(string Role, ScenePoint Centre, double Radius, double Bottom, double Top, string Layer);

    /// <summary>Concentric standard bollard and a slightly larger foundation for every picked grade.</summary>
    public sealed record BollardPlan(IReadOnlyList<BollardPart> Parts);

    public static class BollardGeometry
    {
        public const string BollardLayer = "C-BOLL";
        public const string FoundationLayer = "C-BOLL-FOUND";

        /// <summary>Builds a deterministic model-space model for one or many picked locations.</summary>
        public static BollardPlan Build(IReadOnlyList<ScenePoint> grades, BollardSettings settings)
        {
            settings.Validate();
            // At most 1000 picks are accepted; any non-finite coordinate rejects the whole batch.
            if (grades == null || grades.Count < 1 || grades.Count > 1000
                || grades.Any(p => !Finite(p.X) || !Finite(p.Y) || !Finite(p.Z)))
            { throw new ArgumentException("Choose between one and 1,000 finite bollard locations."); }
            var parts = new List<BollardPart>(grades.Count * 2);
            foreach (var grade in grades)
            {
                // The bollard shaft runs from Embedment below grade to Height above; the
                // foundation shares its centre and bottom.
                parts.Add(new("BOLLARD", grade, settings.Diameter / 2,
                    grade.Z - settings.Embedment, grade.Z + settings.Height, BollardLayer));
                parts.Add(new("FOUNDATION", grade, settings.FoundationDiameter / 2,
                    grade.Z - settings.FoundationDepth, grade.Z + settings.FoundationProjection,
                    FoundationLayer));
            }
            return new(parts);
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
