// Stand-in for ArcGIS Pro's ArcGIS.Desktop.Mapping: a map opened from a folder of Esri JSON
// feature sets, one feature layer a file, and the active map view that the host sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcGIS.Desktop.Mapping
{
    public class Layer
    {
        public Layer(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class BasicFeatureLayer : Layer
    {
        private readonly Table _table;

        public BasicFeatureLayer(string name, Table table) : base(name)
        {
            _table = table;
        }

        public Table GetTable()
        {
            return _table;
        }
    }

    public class MapView
    {
        public MapView(Map map)
        {
            Map = map;
        }

        /// <summary>
        /// Settable here so the host can set it; in ArcGIS Pro it is read-only and follows the view
        /// the user makes active.
        /// </summary>
        public static MapView Active { get; set; }
        public Map Map { get; }
    }

    public class Map
    {
        private static readonly GeometryFactory Factory = new GeometryFactory();
        private readonly List<Layer> _layers;

        /// <summary>
        /// Opens each Esri JSON feature set (*.json) in the folder as a layer named after its file.
        /// </summary>
        public Map(string folder)
        {
            _layers = Directory.GetFiles(folder, "*.json").OrderBy(x => x).Select(x => (Layer)ReadLayer(x)).ToList();
        }

        /// <summary>
        /// There are no group layers here, so the list is just the folder's layers in file-name
        /// order.
        /// </summary>
        public IReadOnlyList<Layer> GetLayersAsFlattenedList()
        {
            return _layers;
        }

        private static BasicFeatureLayer ReadLayer(string path)
        {
            var featureSet = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(path),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            var spatialReference = ReadSpatialReference((int)featureSet["spatialReference"]["wkid"]);
            var fields = featureSet["fields"]
                .Select(x => new Field((string)x["name"], Enum.Parse<FieldType>(((string)x["type"]).Substring("esriFieldType".Length))))
                .ToList();
            var rows = featureSet["features"]
                .Select(feature => fields
                    .Select(field => ReadValue(field, feature["attributes"]?[field.Name]))
                    .Append(feature["geometry"] is JObject geometry ? new Core.Geometry.Geometry(ReadShape(geometry), spatialReference) : null)
                    .ToArray())
                .ToList();
            fields.Add(new Field("Shape", FieldType.Geometry));
            return new BasicFeatureLayer(Path.GetFileNameWithoutExtension(path), new Table(fields, rows));
        }

        private static SpatialReference ReadSpatialReference(int wkid)
        {
            // Only these wkids are read; any other throws, where ArcGIS Pro accepts any spatial
            // reference it knows.
            return wkid switch
            {
                4326 => SpatialReferences.WGS84,
                3857 or 102100 => SpatialReferences.WebMercator,
                _ => throw new NotSupportedException($"Spatial reference wkid {wkid} is not supported.")
            };
        }

        private static object ReadValue(Field field, JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }
            if (field.FieldType == FieldType.Date)
            {
                return DateTimeOffset.FromUnixTimeMilliseconds((long)value).LocalDateTime;
            }
            return ((JValue)value).Value;
        }

        private static NetTopologySuite.Geometries.Geometry ReadShape(JObject geometry)
        {
            if (geometry["x"] != null)
            {
                return Factory.CreatePoint(new Coordinate((double)geometry["x"], (double)geometry["y"]));
            }
            if (geometry["points"] != null)
            {
                return Factory.CreateMultiPointFromCoords(Coordinates(geometry["points"]));
            }
            if (geometry["paths"] != null)
            {
                var lines = geometry["paths"].Select(x => Factory.CreateLineString(Coordinates(x))).ToArray();
                return lines.Length == 1 ? lines[0] : Factory.CreateMultiLineString(lines);
            }
            // A clockwise ring starts a polygon; a counterclockwise one is a hole in the polygon before it.
            var polygons = new List<(LinearRing Shell, List<LinearRing> Holes)>();
            foreach (var ring in geometry["rings"].Select(x => Factory.CreateLinearRing(Coordinates(x))))
            {
                if (polygons.Count == 0 || !Orientation.IsCCW(ring.CoordinateSequence))
                {
                    polygons.Add((ring, new List<LinearRing>()));
                }
                else
                {
                    polygons[^1].Holes.Add(ring);
                }
            }
            var shapes = polygons.Select(x => Factory.CreatePolygon(x.Shell, x.Holes.ToArray())).ToArray();
            return shapes.Length == 1 ? shapes[0] : Factory.CreateMultiPolygon(shapes);
        }

        private static Coordinate[] Coordinates(JToken points)
        {
            return points.Select(x => new Coordinate((double)x[0], (double)x[1])).ToArray();
        }
    }
}
