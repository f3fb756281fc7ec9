// Substituto (stand-in) da API .NET do Civil 3D, que não pode ser obtida aqui: só os tipos e membros
// que o plug-in chama. Os objetos guardam os dados que o hospedeiro lhes dá; as consultas calculam sobre eles.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.Aec.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        public string Name { get; set; }
    }
}

namespace Autodesk.Civil
{
    public class PointNotOnEntityException : Exception
    {
        public PointNotOnEntityException(string mensagem) : base(mensagem)
        {
        }
    }
}

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument => new CivilDocument(AcAp.Application.DocumentManager.MdiActiveDocument.Database);
    }

    // Os objetos do Civil 3D no desenho ativo, por tipo
    public class CivilDocument
    {
        private readonly Database database;

        internal CivilDocument(Database database)
        {
            this.database = database;
        }

        public IEnumerable<ObjectId> CorridorCollection => database.Ids<Corridor>();
        public IEnumerable<ObjectId> AssemblyCollection => database.Ids<Assembly>();
        public IEnumerable<ObjectId> SubassemblyCollection => database.Ids<Subassembly>();

        public IEnumerable<ObjectId> GetAlignmentIds() => database.Ids<Alignment>();

        public IEnumerable<ObjectId> GetSurfaceIds() => database.Ids<Surface>();
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum ProfileType
    {
        EG,
        FG
    }

    // Perfil: cotas lineares entre os PVIs (estaca, cota)
    public class Profile : Autodesk.Aec.DatabaseServices.Entity
    {
        private readonly (double Estaca, double Cota)[] pvis;

        public ObjectId AlignmentId { get; }
        public ProfileType ProfileType { get; }
        public double StartingStation => pvis[0].Estaca;
        public double Length => pvis[pvis.Length - 1].Estaca - StartingStation;

        public Profile(string name, ObjectId alignmentId, ProfileType profileType, params (double Estaca, double Cota)[] pvis)
        {
            Name = name;
            AlignmentId = alignmentId;
            ProfileType = profileType;
            this.pvis = pvis;
        }

        /// <summary>
        /// Elevation is interpolated in straight lines between consecutive PVIs, with no vertical
        /// curves, unlike Civil 3D design profiles, which can round PVIs with parabolic vertical
        /// curves. For PVIs (0, 100.2) and (100, 99.0), station 50 gives t = 0.5 and an elevation
        /// of 99.6.
        /// </summary>
        public double ElevationAt(double station)
        {
            for (int i = 1; i < pvis.Length; i++)
            {
                if (station >= pvis[i - 1].Estaca && station <= pvis[i].Estaca)
                {
                    double t = (station - pvis[i - 1].Estaca) / (pvis[i].Estaca - pvis[i - 1].Estaca);
                    return pvis[i - 1].Cota + t * (pvis[i].Cota - pvis[i - 1].Cota);
                }
            }
            throw new ArgumentOutOfRangeException(nameof(station), $"Estaca {station} fora do perfil {Name}");
        }
    }

    public abstract class Surface : Autodesk.Aec.DatabaseServices.Entity
    {
        public abstract double FindElevationAtXY(double x, double y);
    }

    public class TinSurfaceVertex
    {
        public Point3d Location { get; }

        internal TinSurfaceVertex(Point3d location)
        {
            Location = location;
        }
    }

    public class TinSurfaceTriangle
    {
        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        public TinSurfaceVertex Vertex3 { get; }

        internal TinSurfaceTriangle(TinSurfaceVertex vertex1, TinSurfaceVertex vertex2, TinSurfaceVertex vertex3)
        {
            Vertex1 = vertex1; Vertex2 = vertex2; Vertex3 = vertex3;
        }
    }

    // Superfície TIN: vértices e triângulos (índices dos vértices)
    public class TinSurface : Surface
    {
        public IReadOnlyList<TinSurfaceTriangle> Triangles { get; }

        public Extents3d? Bounds
        {
            get
            {
                var pontos = Triangles.SelectMany(t => new[] { t.Vertex1, t.Vertex2, t.Vertex3 }).Select(v => v.Location).ToList();
                return new Extents3d(
                    new Point3d(pontos.Min(p => p.X), pontos.Min(p => p.Y), pontos.Min(p => p.Z)),
                    new Point3d(pontos.Max(p => p.X), pontos.Max(p => p.Y), pontos.Max(p => p.Z)));
            }
        }

        public TinSurface(string name, IEnumerable<Point3d> vertices, IEnumerable<(int, int, int)> triangles)
        {
            Name = name;
            var vertices_tin = vertices.Select(p => new TinSurfaceVertex(p)).ToList();
            Triangles = triangles.Select(t => new TinSurfaceTriangle(vertices_tin[t.Item1], vertices_tin[t.Item2], vertices_tin[t.Item3])).ToList();
        }

        // Cota interpolada no triângulo que contém o ponto
        public override double FindElevationAtXY(double x, double y)
        {
            foreach (var tri in Triangles)
            {
                Point3d a = tri.Vertex1.Location, b = tri.Vertex2.Location, c = tri.Vertex3.Location;
                double det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                double l1 = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / det;
                double l2 = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / det;
                double l3 = 1 - l1 - l2;
                if (l1 >= -1e-9 && l2 >= -1e-9 && l3 >= -1e-9)
                    return l1 * a.Z + l2 * b.Z + l3 * c.Z;
            }
            throw new PointNotOnEntityException($"Ponto ({x}, {y}) fora da superfície {Name}");
        }
    }

    public class Baseline
    {
        public ObjectId AlignmentId { get; }

        internal Baseline(ObjectId alignmentId)
        {
            AlignmentId = alignmentId;
        }
    }

    public class CorridorSurface
    {
        public ObjectId SurfaceId { get; }

        internal CorridorSurface(ObjectId surfaceId)
        {
            SurfaceId = surfaceId;
        }
    }

    public class Corridor : Autodesk.Aec.DatabaseServices.Entity
    {
        public IReadOnlyList<Baseline> Baselines { get; }
        public IReadOnlyList<CorridorSurface> CorridorSurfaces { get; }

        public Corridor(string name, IEnumerable<ObjectId> alignmentIds, IEnumerable<ObjectId> surfaceIds)
        {
            Name = name;
            Baselines = alignmentIds.Select(id => new Baseline(id)).ToList();
            CorridorSurfaces = surfaceIds.Select(id => new CorridorSurface(id)).ToList();
        }
    }

    // Montagem: o seu bloco lista as suas subassemblies
    public class Assembly : Autodesk.Aec.DatabaseServices.Entity
    {
        public ObjectId BlockId { get; }

        public Assembly(string name, ObjectId blockId)
        {
            Name = name;
            BlockId = blockId;
        }
    }

    public class Point
    {
        public double Station { get; }
        public double Offset { get; }
        public double Elevation { get; }

        public Point(double station, double offset, double elevation)
        {
            Station = station; Offset = offset; Elevation = elevation;
        }
    }

    public class Subassembly : Autodesk.Aec.DatabaseServices.Entity
    {
        public ObjectId AssemblyId { get; }
        public IReadOnlyList<Point> Points { get; }

        public Subassembly(string name, ObjectId assemblyId, params Point[] points)
        {
            Name = name;
            AssemblyId = assemblyId;
            Points = points;
        }
    }
}
