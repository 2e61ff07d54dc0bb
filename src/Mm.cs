using Autodesk.Revit.DB;

namespace Ixmelin.Revit
{
    /// Everything in the app is millimetres, Z up. Revit's internal unit is feet. This is the
    /// conversion, in one place, so nothing else multiplies by 304.8 by hand.
    internal static class Mm
    {
        public const double PerFoot = 304.8;

        /// <summary>
        /// Revit lengths are in feet; for example, 900 mm is about 2.953 ft.
        /// </summary>
        public static double ToFeet(double mm) => mm / PerFoot;
        public static double FromFeet(double ft) => ft * PerFoot;

        /// A point in millimetres, relative to the room's base level, as a point in feet in the model.
        public static XYZ Point(double[] p, double z0 = 0) =>
            new XYZ(ToFeet(p[0]), ToFeet(p[1]), ToFeet(p[2]) + z0);

        /// <summary>
        /// Returns a unit vector; a zero vector cannot be normalised.
        /// </summary>
        public static XYZ Dir(double[] v) =>
            new XYZ(v[0], v[1], v[2]).Normalize();
    }
}
