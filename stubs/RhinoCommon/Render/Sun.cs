// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Render.Sun (RhinoDoc.Lights.Sun). SunDirection is
// a plain solar-position formula (declination and hour angle, no equation of time or refraction).
using System;
using Rhino.Geometry;

namespace Rhino.Render
{
    public class Sun
    {
        internal Sun()
        {
        }

        public static event EventHandler Changed;

        internal static void RaiseChanged(Sun sun)
        {
            Changed?.Invoke(sun, EventArgs.Empty);
        }

        /// <summary>Unit vector from the sun towards the earth.</summary>
        public Vector3d Vector { get; internal set; } = Normalized(-1, -1, -1);

        /// <summary>
        /// Unit vector from the sun towards the earth (negated: towards the sun) at a latitude and
        /// longitude in degrees at a UTC time; world X is east, Y north, Z up.
        /// </summary>
        public static Vector3d SunDirection(double latitude, double longitude, DateTime when)
        {
            var utc = when.Kind == DateTimeKind.Local ? when.ToUniversalTime() : when;
            double dayOfYear = utc.DayOfYear;
            double hours = utc.TimeOfDay.TotalHours;
            double decl = 23.44 * Math.PI / 180.0 * Math.Sin(2.0 * Math.PI * (284.0 + dayOfYear) / 365.0);
            // Solar time from UTC and longitude (15 degrees per hour east of Greenwich).
            double solar = hours + longitude / 15.0;
            double hourAngle = (solar - 12.0) * 15.0 * Math.PI / 180.0;
            double lat = latitude * Math.PI / 180.0;

            // Towards the sun in east/north/up: rotate the sun's equatorial direction by the
            // hour angle and the latitude.
            double east = -Math.Cos(decl) * Math.Sin(hourAngle);
            double north = Math.Cos(lat) * Math.Sin(decl) - Math.Sin(lat) * Math.Cos(decl) * Math.Cos(hourAngle);
            double up = Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle);
            return Normalized(-east, -north, -up);
        }

        static Vector3d Normalized(double x, double y, double z)
        {
            double l = Math.Sqrt(x * x + y * y + z * z);
            return new Vector3d(x / l, y / l, z / l);
        }
    }
}
