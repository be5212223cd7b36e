/*
 * Assigns a latitude/longitude point to a named country by testing it against fixed border
 * polygons. GetInstance creates one shared AllCountryBorders on first use, and its constructor
 * fills the static CountryBorders list. ReconizeCountry walks each country's polygons in list
 * order and returns the first name whose polygon contains the point. IsPointInPolygon first
 * rejects the point with a bounding-box check, then runs an even-odd ray-crossing test. A point in
 * no polygon yields "Other".
 */
using System.Collections.Generic;

namespace Messenger.Models
{
    public class AllCountryBorders
    {
        /// <summary>
        /// https://worldpolygons.com/vy-en
        /// </summary>
        private AllCountryBorders()
        {
            // The static list is assigned from the instance constructor, so ReconizeCountry sees
            // the data only after an instance exists, which happens through GetInstance.
            CountryBorders = new List<CountryBorder>()
            {
                new CountryBorder{
                 // Iran has one polygon with four vertices. Each vertex is given as (Lat, Lon),
                 // and the ring closes implicitly because IsPointInPolygon pairs the last vertex
                 // with the first.
                 CountryName="Iran",
         
                 Polygones=new List<Polygone>()
                 {
                     new Polygone()
                     {
                     BorderPolygone = new List<LatLon>()
                             {
                                 new LatLon(39.977119584594746, 44.4199213385582),
                                 new LatLon(36.52729427570827, 61.207030713558204),
                                 new LatLon(25.60982801381696, 62.085936963558204),
                                 new LatLon(28.582592138018285, 46.089843213558204)
                             }
                     }
                 }
                },
                new CountryBorder{
                 CountryName="Russia",
         
                 Polygones=new List<Polygone>()
                 {
                     new Polygone()
                     {
                     // Russia has two polygons, with four and seven vertices, and a point inside
                     // either one yields "Russia". Iran is earlier in the list, so a point that
                     // matched both would return "Iran".
                     BorderPolygone = new List<LatLon>()
                             {
                                 new LatLon(48.76055270175653, 47.250013947486885),
                                 new LatLon(41.45592281993239, 49.886732697486885),
                                 new LatLon(41.980748328945474, 40.746107697486885),
                                 new LatLon(49.67902146659713, 39.515638947486885)
                             }
                     },
                     new Polygone()
                     {
                     BorderPolygone = new List<LatLon>()
                             {
                                 new LatLon(69.57137199717936, 30.37501394748688),
                                 new LatLon(56.17002298293205, 29.32031035423279),
                                 new LatLon(50.064191736659104, 39.515622854232795),
                                 new LatLon(49.38237278700955, 116.8593728542328),
                                 new LatLon(43.58039085560786, 133.38281035423282),
                                 new LatLon(65.87472467098549, 189.03515517711642),
                                 new LatLon(80.76061470752454, 115.8046853542328)
                             }
                     }
                 }
                },
                
            };
        }
        /// <summary>
        /// Shared instance, created on first use; it stays null until GetInstance is first called.
        /// </summary>
        private static AllCountryBorders Instance { get; set; }
        public static AllCountryBorders GetInstance()
        {
            if (Instance == null)
            {
                Instance = new AllCountryBorders();
            }
            return Instance;
        }
        /// <summary>
        /// Static, so every instance reads the same country list, searched in insertion order.
        /// </summary>
        private static List<CountryBorder> CountryBorders { get; set; }

        /// <summary>
        /// Example: (35, 51) falls in Iran's bounding box, and the ray test below finds exactly one
        /// crossing, so it returns "Iran". A point with Lat 10 is below every polygon's minimum
        /// Lat, so every test fails and it returns "Other".
        /// </summary>
        public string ReconizeCountry(LatLon LastLatLon)
        {
           
            foreach (var item in CountryBorders)
            {
                foreach (var polygone in item.Polygones)
                {
                    // The first polygon containing the point ends the search, so later countries
                    // are never checked.
                    if (AllCountryBorders.IsPointInPolygon(LastLatLon, polygone))
                    {
                        return item.CountryName;
                    }
                }
               
            }
            // Fallback when the point lies in no polygon.
            return "Other";
        }

        /// <summary>
        /// Treats Lat as the x axis and Lon as the y axis. The polygon needs at least one vertex,
        /// because index 0 is read without a check and an empty list would throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static bool IsPointInPolygon(LatLon p, Polygone polygon)
        {
            double minX = polygon.BorderPolygone[0].Lat;
            double maxX = polygon.BorderPolygone[0].Lat;
            double minY = polygon.BorderPolygone[0].Lon;
            double maxY = polygon.BorderPolygone[0].Lon;
            for (int i = 1; i < polygon.BorderPolygone.Count; i++)
            {
                LatLon q = polygon.BorderPolygone[i];
                minX = System.Math.Min(q.Lat, minX);
                maxX = System.Math.Max(q.Lat, maxX);
                minY = System.Math.Min(q.Lon, minY);
                maxY = System.Math.Max(q.Lon, maxY);
            }

            // Cheap rejection: a point outside the vertices' min/max box cannot be inside the
            // polygon, so the ray test is skipped. Points exactly on the box edge still go through
            // the ray test.
            if (p.Lat < minX || p.Lat > maxX || p.Lon < minY || p.Lon > maxY)
            {
                return false;
            }

            // https://wrf.ecse.rpi.edu/Research/Short_Notes/pnpoly.html
            bool inside = false;
            // j trails i by one vertex and starts at the last one, so each pass looks at the edge
            // from vertex j to vertex i, and the first pass closes the ring.
            for (int i = 0, j = polygon.BorderPolygone.Count - 1; i < polygon.BorderPolygone.Count; j = i++)
            {
                // The first clause is true only when the edge straddles the point's Lon, one end
                // above it and the other not. That also guarantees the two Lon values differ, so
                // the division never divides by zero. The second clause checks whether the edge's
                // Lat at that Lon is above the point's Lat.
                if ((polygon.BorderPolygone[i].Lon > p.Lon) != (polygon.BorderPolygone[j].Lon > p.Lon) &&
                     p.Lat < (polygon.BorderPolygone[j].Lat - polygon.BorderPolygone[i].Lat) * (p.Lon - polygon.BorderPolygone[i].Lon) / (polygon.BorderPolygone[j].Lon - polygon.BorderPolygone[i].Lon) + polygon.BorderPolygone[i].Lat)
                {
                    // Even-odd rule: each crossing flips the state. For (35, 51) in Iran, the line
                    // Lon 51 meets edge B–A at Lat ≈38.6, which is above 35 and flips the state to
                    // true. It meets edge D–C at Lat ≈27.7, which is below 35 and does not flip,
                    // so one flip leaves the point inside.
                    inside = !inside;
                }

            }

            // An odd number of crossings means inside, an even number means outside.
            return inside;
        }
    }
    /// <summary>
    /// One named country and the polygons that make up its area.
    /// </summary>
    public class CountryBorder
    {
        public string CountryName { get; set; }
        public List<Polygone> Polygones { get; set; }
    }
    /// <summary>
    /// One closed ring of vertices; the last vertex connects back to the first.
    /// </summary>
    public class Polygone
    {
        public List<LatLon> BorderPolygone { get; set; }
    }
    /// <summary>
    /// A coordinate pair, set once through the constructor but still settable through its
    /// properties.
    /// </summary>
    public class LatLon
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public LatLon(double lat, double lon)
        {
            Lat = lat;
            Lon = lon;
        }
    }
}
