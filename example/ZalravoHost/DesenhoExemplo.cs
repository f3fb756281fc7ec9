// O desenho de exemplo, montado no substituto da API do Civil 3D (stubs/): um alinhamento de tangentes e um
// arco, os seus perfis EG e FG, o terreno (TIN), um corredor com a sua superfície de projeto e uma montagem.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace Zalravo
{
    public static class DesenhoExemplo
    {
        public static Database Criar()
        {
            var db = new Database();

            var tangente1 = new AlignmentLine(new Point2d(1000, 2000), 0, 112.35);
            var arco = new AlignmentArc(tangente1.EndPoint, tangente1.Direction, 250, 131.9, true);
            var tangente2 = new AlignmentLine(arco.EndPoint, arco.EndDirection, 96.4);
            var eixo = new Alignment("Eixo Principal", 0, tangente1, arco, tangente2);
            ObjectId eixoId = db.Add(eixo);

            // Terreno ondulado numa malha de 5 m
            var pontosTerreno = new List<Point3d>();
            for (int i = 0; i <= 74; i++)
            {
                for (int j = 0; j <= 30; j++)
                {
                    double x = 980 + 5 * i, y = 1880 + 5 * j;
                    pontosTerreno.Add(new Point3d(x, y, 100 + 2.5 * Math.Sin((x - 1000) / 30) + 0.03 * (y - 2000)));
                }
            }
            var terreno = new TinSurface("Terreno Natural", pontosTerreno, Triangulos(74, 30));
            db.Add(terreno);

            var perfilTerreno = Estacas(eixo, 10).Select(e =>
            {
                Point2d p = Ponto(eixo, e, 0);
                return (e, terreno.FindElevationAtXY(p.X, p.Y));
            }).ToArray();
            db.Add(new Profile("Terreno - Eixo Principal", eixoId, ProfileType.EG, perfilTerreno));
            var greide = new Profile("Greide - Eixo Principal", eixoId, ProfileType.FG, (0, 100.2), (eixo.EndingStation, 99.0));
            db.Add(greide);

            // Superfície do corredor: plataforma plana de 24 m na cota do greide
            var estacasProjeto = Estacas(eixo, 5);
            var pontosProjeto = estacasProjeto
                .SelectMany(e => new[] { -12.0, 12.0 }.Select(offset => Ponto(eixo, e, offset)), (e, p) => new Point3d(p.X, p.Y, greide.ElevationAt(e)))
                .ToList();
            ObjectId projetoId = db.Add(new TinSurface("Superfície do Corredor", pontosProjeto, Triangulos(estacasProjeto.Count - 1, 1)));
            db.Add(new Corridor("Corredor Principal", new[] { eixoId }, new[] { projetoId }));

            var bloco = new BlockTableRecord();
            db.Add(bloco);
            var montagem = new Assembly("Pista Simples", bloco.Id);
            db.Add(montagem);
            bloco.AppendEntity(new Subassembly("Faixa Esquerda", montagem.Id, new Point(0, 0, 100), new Point(0, -3.5, 99.93)));
            bloco.AppendEntity(new Subassembly("Faixa Direita", montagem.Id, new Point(0, 0, 100), new Point(0, 3.5, 99.93)));
            return db;
        }

        // Da estaca inicial à final, a cada passo, e a final
        private static List<double> Estacas(Alignment eixo, double passo)
        {
            var estacas = new List<double>();
            for (double e = eixo.StartingStation; e < eixo.EndingStation; e += passo)
                estacas.Add(e);
            estacas.Add(eixo.EndingStation);
            return estacas;
        }

        private static Point2d Ponto(Alignment eixo, double estaca, double offset)
        {
            double x = 0, y = 0;
            eixo.PointLocation(estaca, offset, ref x, ref y);
            return new Point2d(x, y);
        }

        // Dois triângulos por célula de uma malha de (colunas + 1) x (linhas + 1) pontos, coluna a coluna
        private static IEnumerable<(int, int, int)> Triangulos(int colunas, int linhas)
        {
            for (int i = 0; i < colunas; i++)
            {
                for (int j = 0; j < linhas; j++)
                {
                    int a = i * (linhas + 1) + j, b = a + linhas + 1;
                    yield return (a, b, b + 1);
                    yield return (a, b + 1, a + 1);
                }
            }
        }
    }
}
