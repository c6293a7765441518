/*
 * Calls the private GetBhJsonFromLayerAsync through reflection on in-memory layers and checks the
 * FeatureCollection JSON it returns. The first table has a full row and a row of nulls and
 * empties, so each field's writing rule is checked; the second checks that a geometry field is
 * found by its type, not its name. Each result is parsed strictly for validity, then with
 * Newtonsoft to read values and token types.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using NetTopologySuite.IO;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace Beehive.Tests
{
    public class Button1Tests
    {
        [Fact]
        public async Task GetBhJsonFromLayerAsync_WritesEachFieldByItsRule()
        {
            // Kind is Unspecified, so the expected Unix milliseconds below take the machine's
            // local offset, and the test holds in any time zone.
            var installed = new DateTime(2024, 3, 5, 14, 30, 15);
            var fields = new[]
            {
                new Field("OBJECTID", FieldType.OID),
                new Field("Note", FieldType.String),
                new Field("Pressure", FieldType.Double),
                new Field("Installed", FieldType.Date),
                new Field("IMAGEPATH", FieldType.String),
                new Field("Owner", FieldType.String),
                new Field("Shape", FieldType.Geometry)
            };
            // The point is in Web Mercator, so the WKT check needs the output projected to WGS84
            // longitude and latitude.
            var point = new Geometry(new NetTopologySuite.Geometries.Point(-13627665.0, 4547675.0), SpatialReferences.WebMercator);
            var table = new Table(fields, new[]
            {
                new object[] { 1, "say \"hi\"\nbye", 2.5, installed, @"C:\photos\h1.jpg", null, point },
                new object[] { 2, "second", null, installed, "", null, null }
            });
            var method = typeof(Button1).GetMethod("GetBhJsonFromLayerAsync", BindingFlags.NonPublic | BindingFlags.Instance);

            string json = await (Task<string>)method.Invoke(new Button1(), new object[] { new BasicFeatureLayer("Hydrants", table) });

            // Newtonsoft accepts a trailing comma; System.Text.Json checks that the JSON is valid.
            System.Text.Json.JsonDocument.Parse(json).Dispose();
            var collection = JObject.Parse(json);
            Assert.Equal("FeatureCollection", (string)collection["type"]);
            Assert.Equal("Hydrants", (string)collection["name"]);
            var first = collection["features"][0];
            var second = collection["features"][1];
            Assert.Equal(JTokenType.Integer, first["properties"]["OBJECTID"].Type);
            Assert.Equal(JTokenType.Float, first["properties"]["Pressure"].Type);
            Assert.Equal(2.5, (double)first["properties"]["Pressure"]);
            Assert.Equal(JTokenType.Null, second["properties"]["Pressure"].Type);
            // A null String value is expected as an empty string, while the null Double above is
            // expected as JSON null.
            Assert.Equal("", (string)first["properties"]["Owner"]);
            Assert.Equal(new DateTimeOffset(installed).ToUnixTimeMilliseconds(), (long)first["properties"]["Installed"]);
            Assert.Equal("say \"hi\"\nbye", (string)first["properties"]["Note"]);
            // The parsed value keeps doubled backslashes, so each backslash of the path is written
            // escaped twice in the raw JSON.
            Assert.Equal(@"C:\\photos\\h1.jpg", (string)first["properties"]["IMAGEPATH"]);
            Assert.Null(first["properties"]["Shape"]);

            var wkt = new WKTReader().Read((string)first["geometry"]["wkt"]);
            Assert.Equal("Point", wkt.GeometryType);
            // Inverse spherical Mercator with radius 6378137: x / R in radians turned to degrees,
            // about -122.42 here; y maps back through atan(sinh(y / R)). Six decimals allow for
            // rounding.
            Assert.Equal(-13627665.0 / 6378137 * 180 / Math.PI, wkt.Coordinate.X, 6);
            Assert.Equal(Math.Atan(Math.Sinh(4547675.0 / 6378137)) * 180 / Math.PI, wkt.Coordinate.Y, 6);
            Assert.Equal(JTokenType.Null, second["geometry"]["wkt"].Type);

            // A geometry field under another name is still written as the feature's WKT.
            var geomTable = new Table(new[] { new Field("OBJECTID", FieldType.OID), new Field("GEOMETRY", FieldType.Geometry) }, new[] { new object[] { 1, point } });
            json = await (Task<string>)method.Invoke(new Button1(), new object[] { new BasicFeatureLayer("Valves", geomTable) });
            System.Text.Json.JsonDocument.Parse(json).Dispose();
            first = JObject.Parse(json)["features"][0];
            Assert.Null(first["properties"]["GEOMETRY"]);
            Assert.Equal("Point", new WKTReader().Read((string)first["geometry"]["wkt"]).GeometryType);
        }
    }
}
