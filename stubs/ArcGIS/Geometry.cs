// Stand-in for ArcGIS Pro's ArcGIS.Core.Geometry: a geometry is a NetTopologySuite geometry with
// its spatial reference, reprojected with ProjNET and written with NetTopologySuite's WKT writer.
using System;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace ArcGIS.Core.Geometry
{
    public class SpatialReference
    {
        internal SpatialReference(int wkid, CoordinateSystem coordinateSystem)
        {
            Wkid = wkid;
            CoordinateSystem = coordinateSystem;
        }

        public int Wkid { get; }
        internal CoordinateSystem CoordinateSystem { get; }
    }

    public static class SpatialReferences
    {
        /// <summary>
        /// Only these two spatial references exist here, with no way to create others by wkid as
        /// SpatialReferenceBuilder does in ArcGIS Pro.
        /// </summary>
        public static SpatialReference WGS84 { get; } = new SpatialReference(4326, GeographicCoordinateSystem.WGS84);
        public static SpatialReference WebMercator { get; } = new SpatialReference(3857, ProjectedCoordinateSystem.WebMercator);
    }

    public class Geometry
    {
        /// <summary>
        /// ArcGIS Pro's Geometry is abstract and made through builders; here a public constructor
        /// wraps any NetTopologySuite shape with its spatial reference.
        /// </summary>
        public Geometry(NetTopologySuite.Geometries.Geometry shape, SpatialReference spatialReference)
        {
            Shape = shape;
            SpatialReference = spatialReference;
        }

        public NetTopologySuite.Geometries.Geometry Shape { get; }
        public SpatialReference SpatialReference { get; }
    }

    [Flags]
    public enum WktExportFlags
    {
        wktExportDefaults = 0,
        wktExportStripZs = 1,
        wktExportStripMs = 2
    }

    public class GeometryEngine
    {
        private static readonly CoordinateTransformationFactory Transformations = new CoordinateTransformationFactory();

        public static GeometryEngine Instance { get; } = new GeometryEngine();

        public Geometry Project(Geometry geometry, SpatialReference outSpatialReference)
        {
            var transform = Transformations.CreateFromCoordinateSystems(
                geometry.SpatialReference.CoordinateSystem, outSpatialReference.CoordinateSystem).MathTransform;
            var shape = geometry.Shape.Copy();
            shape.Apply(new ProjectFilter(transform));
            return new Geometry(shape, outSpatialReference);
        }

        public string ExportToWKT(WktExportFlags exportFlags, Geometry geometry)
        {
            var ordinates = Ordinates.XYZM;
            if (exportFlags.HasFlag(WktExportFlags.wktExportStripZs))
            {
                ordinates &= ~Ordinates.Z;
            }
            if (exportFlags.HasFlag(WktExportFlags.wktExportStripMs))
            {
                ordinates &= ~Ordinates.M;
            }
            return new WKTWriter { OutputOrdinates = ordinates }.Write(geometry.Shape);
        }

        private class ProjectFilter : ICoordinateSequenceFilter
        {
            private readonly MathTransform _transform;

            public ProjectFilter(MathTransform transform)
            {
                _transform = transform;
            }

            public bool Done => false;
            public bool GeometryChanged => true;

            public void Filter(CoordinateSequence seq, int i)
            {
                double x = seq.GetX(i);
                double y = seq.GetY(i);
                _transform.Transform(ref x, ref y);
                seq.SetX(i, x);
                seq.SetY(i, y);
            }
        }
    }
}
