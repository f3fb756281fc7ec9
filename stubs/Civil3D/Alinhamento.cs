// Substituto (stand-in) da API .NET do Civil 3D, que não pode ser obtida aqui: o alinhamento horizontal e as
// suas entidades. Cada entidade é feita do seu ponto inicial, direção (radianos, anti-horária a partir de X) e
// comprimento; as estacas são dadas pelo alinhamento em sequência. A tangente é reta, o arco gira em torno do
// centro, a espiral é tomada ao longo da sua corda; o offset é positivo à direita.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentEntityType
    {
        Line,
        Arc,
        Spiral,
        SpiralCurveSpiral
    }

    public abstract class AlignmentEntity
    {
        private const double Tolerancia = 1e-6;

        public AlignmentEntityType EntityType { get; }
        public double StartStation { get; private set; }
        public double Length { get; }
        public double EndStation => StartStation + Length;
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; protected set; }

        protected AlignmentEntity(AlignmentEntityType entityType, Point2d startPoint, double length)
        {
            EntityType = entityType;
            StartPoint = startPoint;
            Length = length;
        }

        internal virtual void DefinirEstaca(double estaca)
        {
            StartStation = estaca;
        }

        // Ponto na estaca e offset, ao longo da corda
        internal virtual Point2d Ponto(double estaca, double offset)
        {
            // Only lines and spirals use this chord-based position, since the arc and
            // spiral-curve-spiral classes override it. For a spiral, this stub places points on
            // the straight chord between its end points. Civil 3D places them on the curved spiral
            // itself, so positions inside a spiral differ from Civil 3D; only the ends match.
            var (corda, ux, uy) = Corda();
            double t = (estaca - StartStation) / Length * corda;
            return new Point2d(StartPoint.X + ux * t + uy * offset, StartPoint.Y + uy * t - ux * offset);
        }

        // Estaca e offset do ponto projetado na corda, ou null fora da entidade
        internal virtual (double Estaca, double Offset)? Projetar(double x, double y)
        {
            // A spiral also projects onto its chord here, so a point on the real spiral curve gets
            // a nonzero offset in this stub, unlike Civil 3D.
            var (corda, ux, uy) = Corda();
            double dx = x - StartPoint.X, dy = y - StartPoint.Y;
            double t = (dx * ux + dy * uy) / corda;
            if (t < -Tolerancia || t > 1 + Tolerancia)
                return null;
            return (StartStation + t * Length, dx * uy - dy * ux);
        }

        // Comprimento e direção unitária da corda
        private (double, double, double) Corda()
        {
            double corda = Math.Sqrt(Math.Pow(EndPoint.X - StartPoint.X, 2) + Math.Pow(EndPoint.Y - StartPoint.Y, 2));
            return (corda, (EndPoint.X - StartPoint.X) / corda, (EndPoint.Y - StartPoint.Y) / corda);
        }

        internal static void Encadear(IEnumerable<AlignmentEntity> partes, double estaca)
        {
            foreach (var parte in partes)
            {
                parte.DefinirEstaca(estaca);
                estaca = parte.EndStation;
            }
        }

        internal static Point2d PontoEm(IEnumerable<AlignmentEntity> partes, double estaca, double offset)
        {
            var parte = partes.FirstOrDefault(p => estaca >= p.StartStation - Tolerancia && estaca <= p.EndStation + Tolerancia);
            if (parte == null)
                throw new ArgumentOutOfRangeException(nameof(estaca), $"Estaca {estaca} fora do alinhamento");
            return parte.Ponto(estaca, offset);
        }

        // A projeção mais próxima entre as partes que contêm o ponto
        internal static (double Estaca, double Offset)? ProjetarEm(IEnumerable<AlignmentEntity> partes, double x, double y)
        {
            return partes.Select(p => p.Projetar(x, y)).Where(r => r != null).OrderBy(r => Math.Abs(r.Value.Offset)).FirstOrDefault();
        }
    }

    public class AlignmentLine : AlignmentEntity
    {
        public double Direction { get; }

        public AlignmentLine(Point2d startPoint, double direction, double length) : base(AlignmentEntityType.Line, startPoint, length)
        {
            Direction = direction;
            EndPoint = new Point2d(startPoint.X + length * Math.Cos(direction), startPoint.Y + length * Math.Sin(direction));
        }
    }

    public class AlignmentArc : AlignmentEntity
    {
        private readonly double giro;      // 1 anti-horário, -1 horário
        private readonly double anguloInicial;

        public double Radius { get; }
        public bool Clockwise { get; }
        public Point2d CenterPoint { get; }
        public double StartDirection { get; }
        public double EndDirection => StartDirection + giro * DeflectedAngle;
        public double DeflectedAngle => Length / Radius;
        public double PIStation => StartStation + Radius * Math.Tan(DeflectedAngle / 2);

        public AlignmentArc(Point2d startPoint, double startDirection, double radius, double length, bool clockwise) : base(AlignmentEntityType.Arc, startPoint, length)
        {
            giro = clockwise ? -1 : 1;
            Radius = radius;
            Clockwise = clockwise;
            StartDirection = startDirection;
            CenterPoint = new Point2d(startPoint.X - giro * radius * Math.Sin(startDirection), startPoint.Y + giro * radius * Math.Cos(startDirection));
            anguloInicial = Math.Atan2(startPoint.Y - CenterPoint.Y, startPoint.X - CenterPoint.X);
            EndPoint = Ponto(length, 0);
        }

        internal override Point2d Ponto(double estaca, double offset)
        {
            double angulo = anguloInicial + giro * (estaca - StartStation) / Radius;
            double raio = Radius + giro * offset;
            return new Point2d(CenterPoint.X + raio * Math.Cos(angulo), CenterPoint.Y + raio * Math.Sin(angulo));
        }

        internal override (double Estaca, double Offset)? Projetar(double x, double y)
        {
            double dx = x - CenterPoint.X, dy = y - CenterPoint.Y;
            double delta = giro * (Math.Atan2(dy, dx) - anguloInicial);
            delta = ((delta % (2 * Math.PI)) + 2 * Math.PI + 1e-9) % (2 * Math.PI) - 1e-9;
            if (delta * Radius > Length + 1e-6)
                return null;
            return (StartStation + delta * Radius, giro * (Math.Sqrt(dx * dx + dy * dy) - Radius));
        }
    }

    // Espiral: a curvatura varia linearmente de 1/RadiusIn a 1/RadiusOut (raio infinito na tangente)
    public class AlignmentSpiral : AlignmentEntity
    {
        public double RadiusIn { get; }
        public double RadiusOut { get; }
        public double StartDirection { get; }
        public double EndDirection { get; }

        public AlignmentSpiral(Point2d startPoint, double startDirection, double radiusIn, double radiusOut, double length, bool clockwise) : base(AlignmentEntityType.Spiral, startPoint, length)
        {
            double giro = clockwise ? -1 : 1;
            RadiusIn = radiusIn;
            RadiusOut = radiusOut;
            StartDirection = startDirection;
            Func<double, double> direcao = s => startDirection + giro * (s / radiusIn + (1 / radiusOut - 1 / radiusIn) * s * s / (2 * length));
            EndDirection = direcao(length);

            // Ponto final pela regra de Simpson sobre a direção
            const int passos = 100;
            double x = 0, y = 0;
            for (int i = 0; i <= passos; i++)
            {
                double peso = i == 0 || i == passos ? 1 : (i % 2 == 1 ? 4 : 2);
                x += peso * Math.Cos(direcao(i * length / passos));
                y += peso * Math.Sin(direcao(i * length / passos));
            }
            EndPoint = new Point2d(startPoint.X + x * length / passos / 3, startPoint.Y + y * length / passos / 3);
        }
    }

    // Espiral de entrada, arco circular e espiral de saída
    public class AlignmentSCS : AlignmentEntity
    {
        public AlignmentSpiral SpiralIn { get; }
        public AlignmentArc Arc { get; }
        public AlignmentSpiral SpiralOut { get; }
        private IEnumerable<AlignmentEntity> Partes => new AlignmentEntity[] { SpiralIn, Arc, SpiralOut };

        public AlignmentSCS(Point2d startPoint, double startDirection, double spiralInLength, double radius, double arcLength, double spiralOutLength, bool clockwise)
            : base(AlignmentEntityType.SpiralCurveSpiral, startPoint, spiralInLength + arcLength + spiralOutLength)
        {
            SpiralIn = new AlignmentSpiral(startPoint, startDirection, double.PositiveInfinity, radius, spiralInLength, clockwise);
            Arc = new AlignmentArc(SpiralIn.EndPoint, SpiralIn.EndDirection, radius, arcLength, clockwise);
            SpiralOut = new AlignmentSpiral(Arc.EndPoint, Arc.EndDirection, radius, double.PositiveInfinity, spiralOutLength, clockwise);
            EndPoint = SpiralOut.EndPoint;
        }

        internal override void DefinirEstaca(double estaca)
        {
            base.DefinirEstaca(estaca);
            Encadear(Partes, estaca);
        }

        internal override Point2d Ponto(double estaca, double offset) => PontoEm(Partes, estaca, offset);

        internal override (double Estaca, double Offset)? Projetar(double x, double y) => ProjetarEm(Partes, x, y);
    }

    public class Alignment : Autodesk.Aec.DatabaseServices.Entity
    {
        private readonly List<AlignmentEntity> entidades;

        public IEnumerable<AlignmentEntity> Entities => entidades;
        public double StartingStation => entidades[0].StartStation;
        public double EndingStation => entidades[entidades.Count - 1].EndStation;

        public Alignment(string name, double startingStation, params AlignmentEntity[] entities)
        {
            Name = name;
            entidades = entities.ToList();
            AlignmentEntity.Encadear(entidades, startingStation);
        }

        // Os perfis do desenho feitos sobre este alinhamento
        public IEnumerable<ObjectId> GetProfileIds() => Database.Ids<Profile>().Where(id => ((Profile)Database.Obter(id)).AlignmentId == Id);

        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            Point2d ponto = AlignmentEntity.PontoEm(entidades, station, offset);
            easting = ponto.X;
            northing = ponto.Y;
        }

        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            var projecao = AlignmentEntity.ProjetarEm(entidades, easting, northing);
            if (projecao == null)
                throw new PointNotOnEntityException($"Ponto ({easting}, {northing}) fora do alinhamento {Name}");
            station = projecao.Value.Estaca;
            offset = projecao.Value.Offset;
        }
    }
}
