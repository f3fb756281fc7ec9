/*
 * Tests static helpers of ExportaEixoComDialog: grouping prisms into cut and fill bodies by shared
 * faces, splitting a side face into two triangles, and the plan area of a TIN triangle.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Xunit;
using static Zalravo.ExportaEixoComDialog;

namespace Zalravo
{
    public class PrismasTests
    {
        // Prisma sobre o triângulo (a, b, c) da base, com o topo em (a + 10, b + 10, c + 10)
        private static Prisma Prisma(string tipo, double volume, int a, int b, int c)
        {
            var faces = new List<Face> { new Face(a, b, a + 10, b + 10), new Face(b, c, b + 10, c + 10), new Face(a, c, a + 10, c + 10) };
            return new Prisma(0, new TinTriangle(a, b, c), new TinTriangle(a + 10, b + 10, c + 10), faces, tipo, volume);
        }

        [Fact]
        public void PrismasDoMesmoTipoQueDividemUmaFaceFormamUmGrupo()
        {
            var grupos = new List<GrupoPrisma>();
            AdicionarPrismaIncremental(Prisma("C", 1, 0, 1, 2), grupos);
            AdicionarPrismaIncremental(Prisma("C", 2, 5, 6, 7), grupos);
            AdicionarPrismaIncremental(Prisma("A", 4, 1, 2, 3), grupos);
            Assert.Equal(new[] { "C", "C", "A" }, grupos.Select(g => g.Tipo));

            // Junta-se ao grupo com que divide a face 1-2
            AdicionarPrismaIncremental(Prisma("C", 8, 1, 2, 4), grupos);
            // Group 0 gets 1 + 8 = 9. The fill prism on 1-2-3 also shares edge 1-2, but its other
            // type keeps it apart. The five faces are three plus three, with the shared 1-2 face
            // counted once.
            Assert.Equal(new[] { 9.0, 2.0, 4.0 }, grupos.Select(g => g.VolumeTotal));
            Assert.Equal(5, grupos[0].Faces.Count);

            // Divide faces com os dois grupos de corte: funde-os num só
            AdicionarPrismaIncremental(Prisma("C", 16, 2, 4, 5), grupos);
            AdicionarPrismaIncremental(Prisma("C", 32, 4, 5, 6), grupos);
            // Prism 2-4-5 joins group 0, bringing it to 25. Prism 4-5-6 touches group 0 by 4-5 and
            // group 1 by 5-6 and merges them: 25 + 32 + 2 = 59, across five prisms.
            Assert.Equal(new[] { 59.0, 4.0 }, grupos.Select(g => g.VolumeTotal));
            Assert.Equal(5, grupos[0].Prismas.Count);

            RemoverFacesInternas(grupos[0]);
            Assert.Equal(new[] { new Face(0, 1, 10, 11), new Face(0, 2, 10, 12), new Face(1, 4, 11, 14) }, grupos[0].Faces.Take(3));
            // The triangles 012, 124, 245, 456 and 567 have seven outer edges: 0-1, 0-2, 1-4, 2-5,
            // 4-6, 5-7 and 6-7.
            Assert.Equal(7, grupos[0].Faces.Count);
        }

        [Theory]
        [InlineData(0, 1, 2, 3, 1, 0, 3, 3, 2, 0)]
        [InlineData(0, 2, 1, 3, 1, 0, 3, 3, 2, 0)]
        [InlineData(0, 2, 3, 1, 1, 0, 3, 3, 2, 0)]
        [InlineData(0, 2, 3, 4, 0, 2, 3, 0, 3, 4)]
        public void FaceLateralViraDoisTriangulosPeloParVertical(int v0, int v1, int v2, int v3, int a1, int b1, int c1, int a2, int b2, int c2)
        {
            var vertices = new List<TinVertex>
            {
                new TinVertex { X = 0, Y = 0, Z = 0 },
                new TinVertex { X = 0, Y = 0, Z = 5 },
                new TinVertex { X = 1, Y = 0, Z = 0 },
                new TinVertex { X = 1, Y = 0, Z = 5 },
                new TinVertex { X = 2, Y = 0, Z = 0 }
            };
            // Vertices 0-1 and 2-3 are vertical pairs at x = 0 and x = 1, and 4 is on the ground
            // at x = 2. The first three rows give the same face in different orders and expect the
            // same two triangles.
            Assert.Equal(new[] { (a1, b1, c1), (a2, b2, c2) }, TriangularizarFaceParalelogramo(v0, v1, v2, v3, vertices));
        }

        [Fact]
        public void AreaDoTrianguloEmPlanta()
        {
            var tin = new TinSurface("T", new[] { new Point3d(1, 1, 0), new Point3d(5, 1, 10), new Point3d(1, 4, 20) }, new[] { (0, 1, 2) });
            // The plan area ignores Z: legs of 4 and 3 in x and y give 6, checked to nine
            // decimals.
            Assert.Equal(6, GetTriangleArea(tin.Triangles.Single()), 9);
        }
    }
}
