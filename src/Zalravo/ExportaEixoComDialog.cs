/*
 * Exports a Civil 3D alignment, two of its profiles and two TIN surfaces to JSON, and separately
 * lists assemblies and subassemblies. The main command reads the user's choices from a modal
 * dialog. It samples the alignment every 5 units, adds the geometric key points of each entity,
 * and writes those with the design TIN to the chosen path. It then builds a vertical prism under
 * or over each ground triangle against the design surface, joins touching prisms of the same cut
 * or fill type into bodies, names them by station, and writes the ground TIN and the bodies to two
 * sibling files. AddVertex deduplicates points for every mesh, and the indices in Prisma and Face
 * only make sense together with the prismaData vertex list they were built against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;


namespace Zalravo
{
    /// <summary>
    /// Holds the nested data shapes that are serialized to JSON, plus the two command handlers. The
    /// nested types carry only numbers, strings and lists, so Newtonsoft.Json can write them
    /// directly without touching AutoCAD objects.
    /// </summary>
    public class ExportaEixoComDialog
    {

        /// <summary>
        /// Plain coordinate record written as is. AddVertex stores Z rounded to 3 decimals, while X
        /// and Y keep full precision.
        /// </summary>
        public class TinVertex
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }

        /// <summary>
        /// Triangle given as three indices into the vertex list it was built against: a TinJson's
        /// Vertices, prismaData.Vertices or a Terrapleno's Vertices. The indices mean nothing
        /// without that list.
        /// </summary>
        public class TinTriangle
        {
            public int V1 { get; set; }
            public int V2 { get; set; }
            public int V3 { get; set; }

            public TinTriangle(int v1, int v2, int v3)
            {
                V1 = v1; V2 = v2; V3 = v3;
            }
        }
        /// <summary>
        /// Lateral quad of a prism, identified by its set of four vertex indices. The same wall
        /// built by two neighbouring prisms therefore compares equal, whatever order its corners
        /// were given in.
        /// </summary>
        public class Face
        {
            public int[] Vertices;

            public Face(int a, int b, int c, int d)
            {
                Vertices = new int[] { a, b, c, d };
                // Sorting makes equality and hashing independent of order, so Face(7,3,9,1) and
                // Face(1,9,3,7) both hold [1,3,7,9]. It also throws away the winding, which is why
                // TriangularizarFaceParalelogramo has to work out from coordinates which corners
                // pair up.
                Array.Sort(Vertices);
            }

            public override bool Equals(object obj)
            {
                var other = obj as Face;
                // Element-wise comparison of the sorted arrays; any object that is not a Face
                // compares unequal.
                return other != null && Vertices.SequenceEqual(other.Vertices);
            }

            public override int GetHashCode()
            {
                // Matches Equals because both use the sorted array, e.g. [1,3,7,9] hashes the
                // string "1-3-7-9". This keeps Face usable as a Dictionary key in
                // RemoverFacesInternas.
                return string.Join("-", Vertices).GetHashCode();
            }
        }
        /// <summary>
        /// One vertical prism between a ground triangle and the design surface above or below it.
        /// Base and Topo index prismaData.Vertices, and Volume is plan area times the difference of
        /// the mean heights.
        /// </summary>
        public class Prisma
        {
            public int Id { get; set; }
            public TinTriangle Base { get; set; } // [V1, V2, V3]
            public TinTriangle Topo { get; set; }  // [V1, V2, V3]
            public List<Face> Faces { get; set; }
            public string Tipo { get; set; }
            public double Volume { get; set; }
            public Prisma(int id, TinTriangle bse, TinTriangle topo, List<Face> faces, string tipo,  double volume)
            {
                Id = id;
                Base = bse;       // índices de vértices
                Topo = topo;       // índices de vértices
                Faces = faces;             // faces laterais
                Tipo = tipo;               // corte, aterro, neutro
                Volume = volume;           // volume estimado
            }
        }
        /// <summary>
        /// Connected set of prisms of one type. Faces first gathers every distinct lateral wall
        /// seen, so that new prisms can be tested for contact. RemoverFacesInternas later replaces
        /// it with the boundary walls only.
        /// </summary>
        public class GrupoPrisma
        {
            public string Tipo { get; set; }
            public List<Face> Faces { get; set; } = new List<Face>();
            public List<Prisma> Prismas { get; set; } = new List<Prisma>();
            public double VolumeTotal { get; set; } = 0.0;

            #region  dados setados na exportacao

            public string Nome { get; set; }                     // Corte 1, Aterro 2...
            public double EstacaRepresentativa { get; set; }
            #endregion



            /// <summary>
            /// Adds the prism, adds its volume to the total and merges its walls into Faces through
            /// Face.Equals, so a wall shared with an earlier prism is listed once. Contains scans
            /// the list, so each call costs in proportion to the walls already held.
            /// </summary>
            public void AdicionarPrisma(Prisma p)
            {
                Prismas.Add(p);
                VolumeTotal += p.Volume;

                // Adiciona apenas faces que ainda não estão no grupo
                foreach (var face in p.Faces)
                {
                    if (!Faces.Contains(face))
                        Faces.Add(face);
                }
            }
        }


        /// <summary>
        /// Self-contained mesh of one earthwork body: its own vertex list with triangles indexed
        /// into it, the type letter C or A, the total volume, and the name and station assigned
        /// after all bodies are built.
        /// </summary>
        public class Terrapleno
        {
            public List<TinVertex> Vertices { get; set; }
            public List<TinTriangle> Faces { get; set; }
            public string Tipo { get; set; }
            public string Nome { get; set; } = "";
            public double Volume { get; set; } = 0;
            public double EstacaRepresentativa { get; set; } = 0;

            public Terrapleno(string tipo, double volume)
            {
                Tipo = tipo;
                Volume = volume;
                Vertices = new List<TinVertex>();
                Faces = new List<TinTriangle>();
            }
        }
        public class SectionPoint
        {
            public double Offset { get; set; }
            public double Elevation { get; set; }
        }
        /// <summary>
        /// Points starts as an empty list, so callers can append without a null check.
        /// </summary>
        public class CorridorSection
        {
            public double Station { get; set; }
            public List<SectionPoint> Points { get; set; }

            public CorridorSection()
            {
                Points = new List<SectionPoint>();
            }
        }
        /// <summary>
        /// Sections starts as an empty list, so callers can append without a null check.
        /// </summary>
        public class RegionExport
        {
            public string Corridor { get; set; }
            public string Baseline { get; set; }
            public double RegionStart { get; set; }
            public double RegionEnd { get; set; }
            public List<CorridorSection> Sections { get; set; }

            public RegionExport()
            {
                Sections = new List<CorridorSection>();
            }
        }

        public class SectionPointExport
        {
            public double Station { get; set; }
            public double Offset { get; set; }
            public double Elevation { get; set; }
        }

        /// <summary>
        /// Serialized shape of a surface. Triangle indices refer to positions in Vertices, and
        /// AddVertex fills both lists together.
        /// </summary>
        public class TinJson
        {
            public List<TinVertex> Vertices { get; set; } = new List<TinVertex>();
            public List<TinTriangle> Triangles { get; set; } = new List<TinTriangle>();
        }

        /// <summary>
        /// Shared vertex pool that every Prisma and Face index points into. The bodies copy
        /// coordinates out of Vertices when they build their own meshes.
        /// </summary>
        public class PrismaJson
        {
            public List<TinVertex> Vertices { get; set; } = new List<TinVertex>();
            public List<Prisma> Prismas { get; set; } = new List<Prisma>();
        }

        /// <summary>
        /// Command entry point. All work happens inside the dialog's OK branch, and cancelling
        /// writes nothing. Three files are written: the chosen path, then siblings with " - MDT"
        /// and " - Cortes e Aterros" added before the same extension.
        /// </summary>
        [CommandMethod("Zalravo")]
        public void ExecutarExportacao()
        {
            CivilDocument civilDoc = CivilApplication.ActiveDocument;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;


            // Os objetos que o diálogo abre ficam abertos nesta transação até o fim da exportação
            using (Transaction trDialogo = db.TransactionManager.StartTransaction())
            using (SelecaoDialog dlg = new SelecaoDialog(civilDoc))
            {
                // Only an OK result triggers the export. The selections are read from the dialog's
                // properties after it closes.
                if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg) == System.Windows.Forms.DialogResult.OK)
                {
                    Alignment selAlign = dlg.AlinhamentoSelecionado;
                    Profile perfilterreno = dlg.PerfilTerreno;
                    Profile perfilprojeto = dlg.PerfilProjeto;
                    Autodesk.Civil.DatabaseServices.Surface terrenoSurface = dlg.SuperficieTerreno;
                    Autodesk.Civil.DatabaseServices.Surface projetoSurface = dlg.SuperficieProjeto;
                    string caminhoArquivo = dlg.CaminhoArquivo;


                    #region eixo
                    List<Dictionary<string, object>> linhas = new List<Dictionary<string, object>>();
                    List<Dictionary<string, object>> segmentos = new List<Dictionary<string, object>>();

                    // Sampling starts at the start station and steps by 5 drawing units. The end
                    // station is sampled only when the length is a multiple of 5, e.g. stations 0
                    // to 12 give 0, 5 and 10.
                    double estacao = selAlign.StartingStation; // Estação inicial do alinhamento
                    double passo = 5.0;

                    while (estacao <= selAlign.EndingStation)
                    {

                        double x = 0, y = 0;
                        double perfil = 0, greide = 0;
                        // Offset 0 gives the centerline X,Y at this station.
                        selAlign.PointLocation(estacao, 0, ref x, ref y);


                        // ElevacaoNoPerfil returns 0 where a profile does not cover the station,
                        // so a 0 here can mean the station lies outside that profile.
                        perfil = Math.Round(ElevacaoNoPerfil(perfilterreno, estacao), 2);
                        greide = Math.Round(ElevacaoNoPerfil(perfilprojeto, estacao), 2);

                        // Sample rows carry no PN key. The duplicate removal below relies on that
                        // to tell plain samples from key points.
                        var ponto = new Dictionary<string, object>
                        {
                            ["station"] = Math.Round(estacao, 3),
                            ["x"] = Math.Round(x, 3),
                            ["y"] = Math.Round(y, 3),
                            ["greide"] = greide,
                            ["perfil"] = perfil
                        };
                        linhas.Add(ponto);

                        estacao += passo;
                    }


                    // Each entity adds one summary row to segmentos and its key points to linhas:
                    // PC/PT for arcs, TS/SC/CS/ST for spiral-curve-spiral, TS/ST for spirals, and
                    // the start point for a line. Entity types the switch does not match are
                    // skipped.
                    foreach (AlignmentEntity entity in selAlign.Entities)
                    {

                        switch (entity.EntityType)
                        {
                            case AlignmentEntityType.Arc:
                                AlignmentArc arc = entity as AlignmentArc;
                                // Stations are rounded to 2 decimals, while lengths, radius and
                                // directions are written exactly as the API returns them.
                                var propriedades = new Dictionary<string, object>
                                {
                                    ["tipo"] = "Circular",
                                    ["PI"] = Math.Round(arc.PIStation, 2),
                                    ["Centro da curva"] = arc.CenterPoint,
                                    ["estacainicial"] = Math.Round(arc.StartStation, 2),
                                    ["Desenvolvimento Total"] = arc.Length,
                                    ["Raio"] = arc.Radius,
                                    ["Sentido"] = arc.Clockwise ? "D" : "E",
                                    ["estacafinal"] = Math.Round(arc.EndStation, 2),
                                    ["Direction Inicial"] = arc.StartDirection,
                                    ["Direction Final"] = arc.EndDirection

                                };
                                // Ponto inicial da curva
                                var pt_arc = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(arc.StartStation, 2),
                                    ["x"] = Math.Round(arc.StartPoint.X, 3),
                                    ["y"] = Math.Round(arc.StartPoint.Y, 3),
                                    ["PN"] = "PC",
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, arc.StartStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, arc.StartStation), 2)
                                };

                                // Ponto final da curva
                                var pt_arc_end = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(arc.EndStation, 2),
                                    ["x"] = Math.Round(arc.EndPoint.X, 3),
                                    ["y"] = Math.Round(arc.EndPoint.Y, 3),
                                    ["PN"] = "PT",
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, arc.EndStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, arc.EndStation), 2)
                                };

                                // Key point stations are rounded to 2 places and samples to 3,
                                // both boxed as double. GroupBy below matches them by value, so a
                                // PC at 120.00 and a sample at 120.000 fall in the same group.
                                linhas.Add(pt_arc);
                                linhas.Add(pt_arc_end);
                                segmentos.Add(propriedades);
                                break;


                            // A spiral-curve-spiral is exported as one segment whose summary nests
                            // the entry spiral, the arc and the exit spiral, with four key points.
                            case AlignmentEntityType.SpiralCurveSpiral:
                                var scs = entity as AlignmentSCS;

                                // DeflectedAngle is converted from radians to degrees. Every other
                                // angle stays as the API returns it.
                                var props_scs = new Dictionary<string, object>
                                {
                                    ["tipo"] = "SCS",
                                    ["estacainicial"] = Math.Round(scs.StartStation, 2),
                                    ["Desenvolvimento Total"] = scs.Length,
                                    ["Sentido"] = scs.Arc.Clockwise ? "D" : "E",

                                    ["Estaca inicial (Espiral 1)"] = Math.Round(scs.SpiralIn.StartStation, 2),
                                    ["Desenvolvimento (Espiral 1)"] = scs.SpiralIn.Length,

                                    ["Estaca inicial (circular)"] = Math.Round(scs.Arc.StartStation, 2),
                                    ["Desenvolvimento (circular)"] = scs.Arc.Length,
                                    ["Raio"] = scs.Arc.Radius,
                                    ["Deflexão (circular)"] = scs.Arc.DeflectedAngle * 180 / Math.PI,

                                    ["Estaca inicial (Espiral 2)"] = Math.Round(scs.SpiralOut.StartStation, 2),
                                    ["Desenvolvimento (Espiral 2)"] = scs.SpiralOut.Length,
                                    ["estacafinal"] = Math.Round(scs.EndStation, 2),
                                    ["Direction Inicial"] = scs.SpiralIn.StartDirection,
                                    ["Direction Final"] = scs.SpiralOut.EndDirection
                                };
                                #region espiral
                                // Ponto TS (início da espiral de entrada)
                                var pt_ts = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(scs.SpiralIn.StartStation, 2),
                                    ["x"] = Math.Round(scs.SpiralIn.StartPoint.X, 3),
                                    ["y"] = Math.Round(scs.SpiralIn.StartPoint.Y, 3),
                                    ["PN"] = "TS",
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, scs.SpiralIn.StartStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, scs.SpiralIn.StartStation), 2)
                                };

                                // Ponto SC (início do arco circular)
                                var pt_sc = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(scs.Arc.StartStation, 2),
                                    ["x"] = Math.Round(scs.Arc.StartPoint.X, 3),
                                    ["y"] = Math.Round(scs.Arc.StartPoint.Y, 3),
                                    ["PN"] = "SC",
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, scs.Arc.StartStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, scs.Arc.StartStation), 2)
                                };
                                // Ponto CS (início da espiral de saída = final do arco circular)
                                var pt_cs = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(scs.SpiralOut.StartStation, 2),
                                    ["x"] = Math.Round(scs.SpiralOut.StartPoint.X, 3),
                                    ["y"] = Math.Round(scs.SpiralOut.StartPoint.Y, 3),
                                    ["PN"] = "CS",
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, scs.SpiralOut.StartStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, scs.SpiralOut.StartStation), 2)
                                };

                                // Ponto ST (fim da espiral de saída)
                                var pt_st = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(scs.SpiralOut.EndStation, 2),
                                    ["x"] = Math.Round(scs.SpiralOut.EndPoint.X, 3),
                                    ["y"] = Math.Round(scs.SpiralOut.EndPoint.Y, 3),
                                    ["PN"] = "ST",
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, scs.SpiralOut.EndStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, scs.SpiralOut.EndStation), 2)
                                };
                                #endregion
                                linhas.Add(pt_ts);
                                linhas.Add(pt_sc);
                                linhas.Add(pt_cs);
                                linhas.Add(pt_st);
                                segmentos.Add(props_scs);
                                break;

                            // A standalone spiral records both end radii and only its two end
                            // points.
                            case AlignmentEntityType.Spiral:

                                AlignmentSpiral spiral = entity as AlignmentSpiral;

                                var props_spiral = new Dictionary<string, object>
                                {
                                    ["tipo"] = "Espiral",
                                    ["estacainicial"] = Math.Round(spiral.StartStation, 2),
                                    ["Desenvolvimento Total"] = spiral.Length,
                                    ["Raio Inicial"] = spiral.RadiusIn,
                                    ["Raio Final"] = spiral.RadiusOut,
                                    ["estacafinal"] = Math.Round(spiral.EndStation, 2),
                                    ["Direction Inicial"] = spiral.StartDirection,
                                    ["Direction Final"] = spiral.EndDirection
                                };
                                #region espiral
                                // Ponto TS (início da espiral de entrada)
                                var pt_ts_spiral = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(spiral.StartStation, 2),
                                    ["x"] = Math.Round(spiral.StartPoint.X, 3),
                                    ["y"] = Math.Round(spiral.StartPoint.Y, 3),
                                    ["PN"] = "TS",
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, spiral.StartStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, spiral.StartStation), 2)
                                };

                                // Ponto ST (fim da espiral)
                                var pt_st_spiral = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(spiral.EndStation, 2),
                                    ["x"] = Math.Round(spiral.EndPoint.X, 3),
                                    ["y"] = Math.Round(spiral.EndPoint.Y, 3),
                                    ["PN"] = "ST",
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, spiral.EndStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, spiral.EndStation), 2)
                                };
                                #endregion
                                linhas.Add(pt_ts_spiral);
                                linhas.Add(pt_st_spiral);
                                segmentos.Add(props_spiral);
                                break;

                            // A tangent adds only its start point, and that point has no PN. At a
                            // station it shares with an arc or spiral, the marked point wins in
                            // the duplicate removal.
                            case AlignmentEntityType.Line:
                                AlignmentLine line = entity as AlignmentLine;

                                var props_line = new Dictionary<string, object>
                                {
                                    ["tipo"] = "Tangente",
                                    ["estacainicial"] = Math.Round(line.StartStation, 2),
                                    ["Desenvolvimento Total"] = line.Length,
                                    ["estacafinal"] = Math.Round(line.EndStation, 2),
                                    ["Direction"] = line.Direction
                                };

                                var pt_line = new Dictionary<string, object>
                                {
                                    ["station"] = Math.Round(line.StartStation, 2),
                                    ["x"] = Math.Round(line.StartPoint.X, 3),
                                    ["y"] = Math.Round(line.StartPoint.Y, 3),
                                    ["greide"] = Math.Round(ElevacaoNoPerfil(perfilprojeto, line.StartStation), 2),
                                    ["perfil"] = Math.Round(ElevacaoNoPerfil(perfilterreno, line.StartStation), 2)
                                };

                                linhas.Add(pt_line);
                                segmentos.Add(props_line);

                                break;

                            default:
                                break;
                        }
                    }

                    segmentos.Sort((a, b) =>
                    Convert.ToDouble(a["estacainicial"]).CompareTo(Convert.ToDouble(b["estacainicial"])));
                    // Keeps, for each station value, the first entry that has a PN marker, or else
                    // the first entry. E.g. a station holding a sample and a PC keeps the PC. If
                    // two key points share a station, such as a PT and the next PC, the one added
                    // first survives.
                    var linhasSemDuplicadas = linhas
                                            .GroupBy(item => item["station"])
                                            .Select(group => group.FirstOrDefault(item => item.ContainsKey("PN")) ?? group.First()) // pega o ponto notável da estaca, ou o primeiro
                                            .ToList();

                    // GroupBy keeps first-appearance order, which mixes samples with key points
                    // added later, so a final sort by station is needed.
                    linhasSemDuplicadas.Sort((a, b) =>
                    Convert.ToDouble(a["station"]).CompareTo(Convert.ToDouble(b["station"])));

                    #endregion
                    #region Geracao do TIN do projeto
                    var tinProjeto = new TinJson();
                    var tinTerreno = new TinJson();

                    // Wraps the surface reads and is committed only after all three files are
                    // written.
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        // Triangles and Bounds below come from the TinSurface type, so both
                        // surfaces are read as TIN surfaces.
                        TinSurface tin = projetoSurface as TinSurface;
                        // Key-to-index map for this mesh alone. It is reset before each new mesh
                        // so indices start again at 0.
                        var vertexMap = new Dictionary<string, int>();
                        int vertexIndex = 0;
                        #region adicionando triangulos  
                        // Corners are deduplicated by exact coordinates, so triangles that share a
                        // corner share its index.
                        foreach (var tri in tin.Triangles)
                        {
                            int i1 = AddVertex(tri.Vertex1.Location, tinProjeto.Vertices, vertexMap, ref vertexIndex);
                            int i2 = AddVertex(tri.Vertex2.Location, tinProjeto.Vertices, vertexMap, ref vertexIndex);
                            int i3 = AddVertex(tri.Vertex3.Location, tinProjeto.Vertices, vertexMap, ref vertexIndex);
                            tinProjeto.Triangles.Add(new TinTriangle(i1, i2, i3));
                        }
                        #endregion

                        Dictionary<string, object> dadosEixo = new Dictionary<string, object>
                        {
                            ["alinhamento"] = selAlign.Name,
                            ["eixo"] = linhasSemDuplicadas,
                            ["segmentos"] = segmentos,
                            ["TIN_Projeto"] = tinProjeto
                        };
                        // First file: alignment name, deduplicated samples, sorted segments and
                        // the design TIN. WriteAllText replaces any existing file at the chosen
                        // path.
                        string jsonContent = JsonConvert.SerializeObject(dadosEixo, Newtonsoft.Json.Formatting.Indented);
                        System.IO.File.WriteAllText(caminhoArquivo, jsonContent);
                        #endregion
                        #region Geracao do TIN do terreno
                        TinSurface tinterreno = terrenoSurface as TinSurface;
                        // Reset so the ground TIN numbers its vertices from 0 in its own list.
                        vertexMap = new Dictionary<string, int>();
                        vertexIndex = 0;
                        // Separate pool for prism vertices. A ground point and a design point at
                        // the same X,Y differ in Z, so they get different keys and indices.
                        var prismaMap = new Dictionary<string, int>();
                        int prismaIndex = 0;

                        var prismaData = new PrismaJson();

                        // Plan extents of the design TIN. A ground triangle becomes a prism only
                        // if all three corners lie strictly inside this box.
                        var extents = tin.Bounds.Value;
                        Point3d minPt = extents.MinPoint;
                        Point3d maxPt = extents.MaxPoint;

                        // Cuts and fills are numbered separately, each from 1, to give prisms
                        // their Id.
                        int contadorCorte = 0;
                        int contadorAterro = 0;

                        // Groups grow one prism at a time through AdicionarPrismaIncremental,
                        // which can also merge them.
                        List<GrupoPrisma> prismasEntreTriangulos = new List<GrupoPrisma>();


                        #region adicionando triangulos  
                        foreach (var tri in tinterreno.Triangles)
                        {
                            int i1 = AddVertex(tri.Vertex1.Location, tinTerreno.Vertices, vertexMap, ref vertexIndex);
                            int i2 = AddVertex(tri.Vertex2.Location, tinTerreno.Vertices, vertexMap, ref vertexIndex);
                            int i3 = AddVertex(tri.Vertex3.Location, tinTerreno.Vertices, vertexMap, ref vertexIndex);
                            // Mean ground height of the triangle, compared below with the mean
                            // design height to decide between cut and fill.
                            double h_terreno = (tri.Vertex1.Location.Z + tri.Vertex2.Location.Z + tri.Vertex3.Location.Z) / 3.0;

                            // Every ground triangle goes into the MDT output, whether or not it
                            // also gets a prism.
                            tinTerreno.Triangles.Add(new TinTriangle(i1, i2, i3));
                            //prisma
                            if (tri.Vertex1.Location.X > minPt.X && tri.Vertex1.Location.X < maxPt.X &&
                            tri.Vertex1.Location.Y > minPt.Y && tri.Vertex1.Location.Y < maxPt.Y &&
                            tri.Vertex2.Location.X > minPt.X && tri.Vertex2.Location.X < maxPt.X &&
                            tri.Vertex2.Location.Y > minPt.Y && tri.Vertex2.Location.Y < maxPt.Y &&
                            tri.Vertex3.Location.X > minPt.X && tri.Vertex3.Location.X < maxPt.X &&
                            tri.Vertex3.Location.Y > minPt.Y && tri.Vertex3.Location.Y < maxPt.Y)
                            {
                                // A corner inside the box can still fall in a gap of the design
                                // surface. FindElevationAtXY then throws PointNotOnEntityException
                                // and the whole triangle is skipped. All three heights are read
                                // before any prism vertex is added, so a skipped triangle leaves
                                // nothing in prismaData.
                                try
                                {
                                    double h1 = projetoSurface.FindElevationAtXY(tri.Vertex1.Location.X, tri.Vertex1.Location.Y);
                                    double h2 = projetoSurface.FindElevationAtXY(tri.Vertex2.Location.X, tri.Vertex2.Location.Y);
                                    double h3 = projetoSurface.FindElevationAtXY(tri.Vertex3.Location.X, tri.Vertex3.Location.Y);
                                    // Mean design height, e.g. corners at 101, 102 and 103 give
                                    // 102. Against a ground mean of 104 the triangle is a cut 2
                                    // deep.
                                    double h_topo = (h1 + h2 + h3) / 3.0;

                                    // Ground corners form one end of each vertical edge.
                                    int h01b = AddVertex(tri.Vertex1.Location, prismaData.Vertices, prismaMap, ref prismaIndex);
                                    int h02b = AddVertex(tri.Vertex2.Location, prismaData.Vertices, prismaMap, ref prismaIndex);
                                    int h03b = AddVertex(tri.Vertex3.Location, prismaData.Vertices, prismaMap, ref prismaIndex);

                                    // Same X,Y with the design Z, so each vertical edge pairs a
                                    // ground index with a design index.
                                    int h01t = AddVertex(new Point3d(tri.Vertex1.Location.X, tri.Vertex1.Location.Y, h1), prismaData.Vertices, prismaMap, ref prismaIndex);
                                    int h02t = AddVertex(new Point3d(tri.Vertex2.Location.X, tri.Vertex2.Location.Y, h2), prismaData.Vertices, prismaMap, ref prismaIndex);
                                    int h03t = AddVertex(new Point3d(tri.Vertex3.Location.X, tri.Vertex3.Location.Y, h3), prismaData.Vertices, prismaMap, ref prismaIndex);



                                    // Ground above design is a cut (C) and ground below is a fill
                                    // (A). Equal means produce no prism at all.
                                    if (h_terreno > h_topo)
                                    {
                                        // excavação: base = topo; topo = terreno
                                        contadorCorte++;

                                        // The walls pair triangle edges 1-2, 2-3 and 1-3 with
                                        // their design counterparts. Because Face sorts its
                                        // indices, a neighbouring triangle sharing that ground
                                        // edge builds an equal Face, and that equality is what
                                        // links prisms into groups.
                                        List<Face> Faces = new List<Face>();
                                        Faces.Add(new Face(h01t, h02t, h01b, h02b));
                                        Faces.Add(new Face(h02t, h03t, h02b, h03b));
                                        Faces.Add(new Face(h01t, h03t, h01b, h03b));
                                        // Volume is plan area times the depth of the means,
                                        // rounded to 3 places, e.g. 10 units of plan area at depth
                                        // 2 give 20.
                                        var prisma = new
                                        Prisma(
                                            contadorCorte,
                                            new TinTriangle(h01t, h02t, h03t),
                                            new TinTriangle(h01b, h02b, h03b),
                                            Faces,
                                            "C",
                                            Math.Round(GetTriangleArea(tri) * (h_terreno - h_topo), 3)
                                        );
                                        prismaData.Prismas.Add(prisma);
                                        // Recorded both in the flat prism list and in the
                                        // connected groups.
                                        AdicionarPrismaIncremental(prisma, prismasEntreTriangulos);
                                    }
                                    else if (h_terreno < h_topo)
                                    {
                                        // aterro: base = terreno; topo = projeto
                                        contadorAterro++;

                                        // Same walls as for a cut. Only the Base/Topo order and
                                        // the type letter differ.
                                        List<Face> Faces = new List<Face>();
                                        Faces.Add(new Face(h01t, h02t, h01b, h02b));
                                        Faces.Add(new Face(h02t, h03t, h02b, h03b));
                                        Faces.Add(new Face(h01t, h03t, h01b, h03b));

                                        // E.g. a ground mean of 98 and a design mean of 100 over 6
                                        // units of plan area give a volume of 12.
                                        var prisma = new Prisma(
                                            contadorAterro,
                                            new TinTriangle(h01b, h02b, h03b),
                                            new TinTriangle(h01t, h02t, h03t),
                                            Faces,
                                            "A",
                                            Math.Round(GetTriangleArea(tri) * (h_topo - h_terreno), 3)
                                        );


                                        prismaData.Prismas.Add(prisma);
                                        AdicionarPrismaIncremental(prisma, prismasEntreTriangulos);
                                    }
                                }
                                catch (Autodesk.Civil.PointNotOnEntityException)
                                {
                                    // Ignora pontos fora do TIN
                                    Console.WriteLine("Not found");
                                    // Moves on to the next ground triangle. Its MDT triangle was
                                    // already added above.
                                    continue;
                                }
                            }

                        }
                        #endregion
                        #region Cortes e aterros
                        List<Terrapleno> terraplenos = new List<Terrapleno>();


                        // Turns each connected group into a standalone mesh body.
                        foreach (GrupoPrisma grupo in prismasEntreTriangulos)
                        {
                            // Groups of 4 volume units or less are left out entirely, e.g. a lone
                            // prism of 3.5 never becomes a body.
                            if (grupo.VolumeTotal <= 4) continue;

                            // Must run before the walls are meshed. It keeps only walls used by
                            // exactly one prism, which are the outer sides of the body.
                            RemoverFacesInternas(grupo);

                            Terrapleno terrapleno = new Terrapleno(grupo.Tipo, grupo.VolumeTotal);

                            // Each body gets its own vertex list numbered from 0, so its triangles
                            // can be read without prismaData.
                            var vertexMap_real = new Dictionary<string, int>();
                            int vertexIndex_real = 0;


                            foreach (var face in grupo.Faces)
                            {
                                // The Face constructor builds four entries, so every wall built in
                                // this file passes this check.
                                if (face.Vertices.Length == 4)
                                {
                                    // The wall's indices are sorted, not in perimeter order, so v0
                                    // to v3 are just its four corners in ascending prismaData
                                    // index. The triangulation works out the pairing from
                                    // coordinates.
                                    int v0 = AddVertex(new Point3d(prismaData.Vertices[face.Vertices[0]].X, prismaData.Vertices[face.Vertices[0]].Y, prismaData.Vertices[face.Vertices[0]].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);
                                    int v1 = AddVertex(new Point3d(prismaData.Vertices[face.Vertices[1]].X, prismaData.Vertices[face.Vertices[1]].Y, prismaData.Vertices[face.Vertices[1]].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);
                                    int v2 = AddVertex(new Point3d(prismaData.Vertices[face.Vertices[2]].X, prismaData.Vertices[face.Vertices[2]].Y, prismaData.Vertices[face.Vertices[2]].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);
                                    int v3 = AddVertex(new Point3d(prismaData.Vertices[face.Vertices[3]].X, prismaData.Vertices[face.Vertices[3]].Y, prismaData.Vertices[face.Vertices[3]].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);

                                    var novosTriangulos = TriangularizarFaceParalelogramo(v0, v1, v2, v3, terrapleno.Vertices);
                                    foreach (var tri in novosTriangulos)
                                    {
                                        terrapleno.Faces.Add(new TinTriangle(tri.Item1, tri.Item2, tri.Item3));
                                    }
                                }
                            }
                            // The body's floor and ceiling are the union of every prism's base and
                            // top triangles. Corners shared with neighbours reuse one index
                            // through vertexMap_real.
                            foreach (Prisma prisma in grupo.Prismas)
                            {
                                int v1base = AddVertex(new Point3d(prismaData.Vertices[prisma.Base.V1].X, prismaData.Vertices[prisma.Base.V1].Y, prismaData.Vertices[prisma.Base.V1].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);
                                int v2base = AddVertex(new Point3d(prismaData.Vertices[prisma.Base.V2].X, prismaData.Vertices[prisma.Base.V2].Y, prismaData.Vertices[prisma.Base.V2].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);
                                int v3base = AddVertex(new Point3d(prismaData.Vertices[prisma.Base.V3].X, prismaData.Vertices[prisma.Base.V3].Y, prismaData.Vertices[prisma.Base.V3].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);

                                terrapleno.Faces.Add(new TinTriangle(v1base, v2base, v3base));

                                int v1topo = AddVertex(new Point3d(prismaData.Vertices[prisma.Topo.V1].X, prismaData.Vertices[prisma.Topo.V1].Y, prismaData.Vertices[prisma.Topo.V1].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);
                                int v2topo = AddVertex(new Point3d(prismaData.Vertices[prisma.Topo.V2].X, prismaData.Vertices[prisma.Topo.V2].Y, prismaData.Vertices[prisma.Topo.V2].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);
                                int v3topo = AddVertex(new Point3d(prismaData.Vertices[prisma.Topo.V3].X, prismaData.Vertices[prisma.Topo.V3].Y, prismaData.Vertices[prisma.Topo.V3].Z), terrapleno.Vertices, vertexMap_real, ref vertexIndex_real);
                                terrapleno.Faces.Add(new TinTriangle(v1topo, v2topo, v3topo));

                            }
                            terraplenos.Add(terrapleno);
                        }

                        // Second pass gives each body a representative station taken from its
                        // centroid.
                        foreach (var terrapleno in terraplenos)
                        {
                            // The centroid is the plain average of the distinct vertices its
                            // triangles use, not weighted by volume.
                            var pontos = terrapleno.Faces
                                .SelectMany(f => new[] { f.V1, f.V2, f.V3 })
                                .Distinct()
                                .Select(idx => terrapleno.Vertices[idx])
                                .ToList();

                            // A body with no triangles has no centroid and keeps station 0.
                            if (pontos.Count == 0)
                            {
                                continue;
                            }

                            var centroide = new Point3d(
                                pontos.Average(p => p.X),
                                pontos.Average(p => p.Y),
                                pontos.Average(p => p.Z)
                            );

                            double estacaRepresentativa = 0;
                            double offsetRepresentativo = 0;


                            try
                            {
                                // Projects the centroid onto the alignment. Only the station is
                                // kept, and the offset is discarded.
                                selAlign.StationOffset(centroide.X, centroide.Y, ref estacaRepresentativa, ref offsetRepresentativo);
                            }
                            catch (Autodesk.Civil.PointNotOnEntityException)
                            {
                                // Centroide antes do início ou depois do fim do alinhamento: estaca da ponta mais próxima
                                double xInicio = 0, yInicio = 0, xFim = 0, yFim = 0;
                                selAlign.PointLocation(selAlign.StartingStation, 0, ref xInicio, ref yInicio);
                                selAlign.PointLocation(selAlign.EndingStation, 0, ref xFim, ref yFim);
                                // Compares squared plan distances to the two ends of the
                                // alignment. A tie picks the end station.
                                bool pertoDoInicio = Math.Pow(centroide.X - xInicio, 2) + Math.Pow(centroide.Y - yInicio, 2) < Math.Pow(centroide.X - xFim, 2) + Math.Pow(centroide.Y - yFim, 2);
                                estacaRepresentativa = pertoDoInicio ? selAlign.StartingStation : selAlign.EndingStation;
                            }
                            terrapleno.EstacaRepresentativa = estacaRepresentativa;

                        }

                        // Sorting before naming makes the numbers follow the alignment, e.g. cuts
                        // at stations 40 and 10 become Corte 1 at 10 and Corte 2 at 40. List.Sort
                        // is not stable, so bodies at equal stations may come out in either order.
                        terraplenos.Sort((a, b) => a.EstacaRepresentativa.CompareTo(b.EstacaRepresentativa));
                        int contadorCorte_real = 1;
                        int contadorAterro_real = 1;
                        foreach (var t in terraplenos)
                        {
                            // Cut and fill counters run independently. Any type other than C is
                            // named as a fill.
                            if (t.Tipo == "C")
                                t.Nome = $"Corte {contadorCorte_real++}";
                            else
                                t.Nome = $"Aterro {contadorAterro_real++}";
                        }
                        // Serializar para JSON

                        jsonContent = JsonConvert.SerializeObject(tinTerreno, Newtonsoft.Json.Formatting.Indented);
                        // Splits the chosen path into folder plus bare name, and the extension
                        // without its dot, so suffixes land before the extension: "out.json"
                        // becomes "out - MDT.json".
                        string[] arquivoSeparado =
                        {
                            Path.Combine(Path.GetDirectoryName(caminhoArquivo) ?? "", Path.GetFileNameWithoutExtension(caminhoArquivo)),
                            Path.GetExtension(caminhoArquivo).TrimStart('.')
                        };
                        System.IO.File.WriteAllText(arquivoSeparado[0] + " - MDT." + arquivoSeparado[1], jsonContent);

                        // The anonymous wrapper places the bodies under a "terrenos" key in the
                        // JSON.
                        var jsonWrapper = new { terrenos = terraplenos };

                        jsonContent = JsonConvert.SerializeObject(jsonWrapper, Newtonsoft.Json.Formatting.Indented);
                        System.IO.File.WriteAllText(arquivoSeparado[0] + " - Cortes e Aterros." + arquivoSeparado[1], jsonContent);
                        #endregion
                        #endregion
                        trans.Commit();


                    }

                }
                // Runs whether or not the dialog returned OK.
                trDialogo.Commit();
            }

        }


        /// <summary>
        /// Splits a four-corner wall into two triangles. The Face indices are sorted, so it finds
        /// the corner that shares v0's X,Y within 1e-6 to locate one vertical edge. The higher-Z
        /// corner of that pair goes into vVertBase and the lower into vVertTop, and the other two
        /// corners are ordered the same way by Z. E.g. v0 at Z 10 and v1 at Z 8 give vVertBase v0
        /// and vVertTop v1. If no corner matches v0 in plan, it falls back to the fan
        /// (v0,v1,v2),(v0,v2,v3).
        /// </summary>
        public static List<(int, int, int)> TriangularizarFaceParalelogramo(int v0, int v1, int v2, int v3, List<TinVertex> vertices)
        {
            var p0 = vertices[v0];
            var p1 = vertices[v1];
            var p2 = vertices[v2];
            var p3 = vertices[v3];

            // Detectar par vertical (mesmo X e Y)
            if (Math.Abs(p1.X - p0.X) < 1e-6 && Math.Abs(p1.Y - p0.Y) < 1e-6)
            {
                // Par vertical: v0 - v1
                int vVertBase = p0.Z > p1.Z ? v0 : v1;
                int vVertTop = p0.Z > p1.Z ? v1 : v0;

                // Agora os outros dois vértices (v2, v3) devem formar o par horizontal
                int vHoriz1 = p2.Z > p3.Z ? v2 : v3;
                int vHoriz2 = p2.Z > p3.Z ? v3 : v2;

                // Orientar triângulos para serem voltados para fora:
                // Assumindo que v1 está mais acima e fora que v0 (vértice inferior),
                // então triângulos devem ser:
                // T1: (v0, v1, vHoriz1)
                // T2: (vHoriz1, vHoriz2, v1)

                return new List<(int, int, int)>
        {
            (vVertBase, vVertTop, vHoriz1),
            (vHoriz1, vHoriz2, vVertTop)
        };
            }

            // Repetir a lógica para os outros pares

            if (Math.Abs(p2.X - p0.X) < 1e-6 && Math.Abs(p2.Y - p0.Y) < 1e-6)
            {
                // Same pairing when v2 is v0's vertical partner. v1 and v3 form the other edge,
                // higher Z first.
                int vVertBase = p0.Z > p2.Z ? v0 : v2;
                int vVertTop = p0.Z > p2.Z ? v2 : v0;

                int vHoriz1 = p1.Z > p3.Z ? v1 : v3;
                int vHoriz2 = p1.Z > p3.Z ? v3 : v1;

                return new List<(int, int, int)>
        {
            (vVertBase, vVertTop, vHoriz1),
            (vHoriz1, vHoriz2, vVertTop)
        };
            }

            // Same pairing when v3 is v0's vertical partner. v2 and v1 form the other edge, higher
            // Z first.
            if (Math.Abs(p3.X - p0.X) < 1e-6 && Math.Abs(p3.Y - p0.Y) < 1e-6)
            {
                int vVertBase = p0.Z > p3.Z ? v0 : v3;
                int vVertTop = p0.Z > p3.Z ? v3 : v0;

                int vHoriz1 = p2.Z > p1.Z ? v2 : v1;
                int vHoriz2 = p2.Z > p1.Z ? v1 : v2;

                return new List<(int, int, int)>
        {
            (vVertBase, vVertTop, vHoriz1),
            (vHoriz1, vHoriz2, vVertTop)
        };
            }

            // Fallback: sem pares verticais detectados, usar divisão simples
            return new List<(int, int, int)>
    {
        (v0, v1, v2),
        (v0, v2, v3)
    };
        }


        /// <summary>
        /// Joining step of the grouping. It finds every same-type group that already holds any wall
        /// of the new prism, then starts a new group, extends the single match, or merges all
        /// matches into the first one. Cut and fill prisms never share a group, even when they
        /// touch.
        /// </summary>
        public static void AdicionarPrismaIncremental(Prisma novoPrisma, List<GrupoPrisma> grupos)
        {
            // Filtra só grupos do mesmo tipo
            var gruposMesmoTipo = grupos.Where(g => g.Tipo == novoPrisma.Tipo).ToList();

            // Lista para armazenar grupos compatíveis (que compartilham faces)
            var gruposCompativeis = new List<GrupoPrisma>();

            // One shared wall is enough to link, so the inner loop stops at the first match for
            // each group.
            foreach (var grupo in gruposMesmoTipo)
            {
                foreach (var face in novoPrisma.Faces)
                {
                    if (grupo.Faces.Contains(face))
                    {
                        if (!gruposCompativeis.Contains(grupo))
                            gruposCompativeis.Add(grupo);
                        break;
                    }
                }
            }

            // No neighbour found, so the prism starts a new group.
            if (gruposCompativeis.Count == 0)
            {
                // Criar novo grupo
                var novoGrupo = new GrupoPrisma { Tipo = novoPrisma.Tipo };
                novoGrupo.AdicionarPrisma(novoPrisma);
                grupos.Add(novoGrupo);
            }
            else if (gruposCompativeis.Count == 1)
            {
                // Só um grupo compatível: adiciona ao grupo existente
                gruposCompativeis[0].AdicionarPrisma(novoPrisma);
            }
            else
            {
                // Mais de um grupo compativel: fundir todos os grupos e o novo prisma em um único grupo

                // vamos usar o primeiro grupo como grupo principal
                var grupoPrincipal = gruposCompativeis[0];

                // Adiciona o novo prisma ao grupo principal
                grupoPrincipal.AdicionarPrisma(novoPrisma);

                // Agora mesclar os outros grupos no principal
                for (int i = 1; i < gruposCompativeis.Count; i++)
                {
                    // Each absorbed prism is re-added through AdicionarPrisma, so its volume and
                    // walls accumulate in the surviving group before the absorbed group is removed
                    // from the list.
                    var grupoParaMerge = gruposCompativeis[i];

                    // Mescla prismas
                    foreach (var p in grupoParaMerge.Prismas)
                    {
                        grupoPrincipal.AdicionarPrisma(p);
                    }

                    // Remove o grupo que foi mergeado
                    grupos.Remove(grupoParaMerge);
                }


            }
        }
        /// <summary>
        /// Recounts walls over the group's prisms. A wall shared by two neighbours is internal and
        /// drops out, while one used once lies on the boundary. E.g. two prisms sharing one wall
        /// have 6 walls, 5 distinct, and 4 survive.
        /// </summary>
        public static void RemoverFacesInternas(GrupoPrisma grupo)
        {
            var faceCount = new Dictionary<Face, int>();

            // Conta quantas vezes cada face aparece
            foreach (var prisma in grupo.Prismas)
            {
                foreach (var face in prisma.Faces)
                {
                    if (faceCount.ContainsKey(face))
                        faceCount[face]++;
                    else
                        faceCount[face] = 1;
                }
            }

            // Mantém apenas faces únicas (aparecem só uma vez)
            grupo.Faces = faceCount.Where(kvp => kvp.Value == 1).Select(kvp => kvp.Key).ToList();
        }
        /// <summary>
        /// Plan area of a surface triangle. Corners are flattened to Z=0 so volumes use horizontal
        /// area. Half the cross-product length of (0,0), (4,0), (0,3) gives 6.
        /// </summary>
        public static double GetTriangleArea(TinSurfaceTriangle tri)
        {
            Point3d p1 = new Point3d(tri.Vertex1.Location.X, tri.Vertex1.Location.Y, 0);
            Point3d p2 = new Point3d(tri.Vertex2.Location.X, tri.Vertex2.Location.Y, 0);
            Point3d p3 = new Point3d(tri.Vertex3.Location.X, tri.Vertex3.Location.Y, 0);

            // Vetores: p2 - p1 e p3 - p1
            Vector3d v1 = p2 - p1;
            Vector3d v2 = p3 - p1;

            // Cross product
            Vector3d cross = v1.CrossProduct(v2);

            // Magnitude do vetor de área
            return 0.5 * cross.Length;
        }
        // Cota do perfil na estaca, ou 0 onde o perfil não cobre a estaca
        private static double ElevacaoNoPerfil(Profile perfil, double estacao)
        {
            // Coverage runs from StartingStation to StartingStation plus Length, with both ends
            // included.
            if (estacao < perfil.StartingStation || estacao > perfil.StartingStation + perfil.Length)
                return 0;
            return perfil.ElevationAt(estacao);
        }
        /// <summary>
        /// Deduplicates points using their full-precision coordinates, as text, for the key. A
        /// known key returns its stored index. A new key appends the vertex and takes the next
        /// index, so list position and index agree as long as the list and the counter start
        /// together.
        /// </summary>
        private int AddVertex(Point3d pt, List<TinVertex> list, Dictionary<string, int> map, ref int index)
        {
            string key = $"{pt.X},{pt.Y},{pt.Z}";

            if (!map.ContainsKey(key))
            {
                list.Add(new TinVertex { X = pt.X, Y = pt.Y, Z = Math.Round(pt.Z, 3) });
                map[key] = index++;
            }

            return map[key];
        }




        /// <summary>
        /// Lists every assembly and subassembly in the drawing as flat property rows in two lists
        /// and writes both as indented JSON. Subassemblies found inside an assembly's block go into
        /// the assemblies list right after their assembly's row. Each standalone subassembly row is
        /// followed by one row per point with station, offset and elevation.
        /// </summary>
        [CommandMethod("ListarAssemblies")]
        public void ListarAssemblies()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            List<Dictionary<string, object>> ListasAssembly = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> ListaSubAssembly = new List<Dictionary<string, object>>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId assemblyId in civilDoc.AssemblyCollection)
                {
                    // Opened read-only, since the transaction only reads.
                    Assembly assembly = tr.GetObject(assemblyId, OpenMode.ForRead) as Assembly;
                    var props = new Dictionary<string, object>
                    {
                        ["Assembly Name"] = assembly.Name,
                        ["Assembly Id"] = assembly.Id.ToString()
                    };
                    ListasAssembly.Add(props);
                    // The assembly's block record holds its entities. Only Subassembly instances
                    // produce rows, and anything else is skipped.
                    BlockTableRecord btr = tr.GetObject(assembly.BlockId, OpenMode.ForRead) as BlockTableRecord;
                    foreach (ObjectId objId in btr)
                    {
                        Autodesk.Aec.DatabaseServices.Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Autodesk.Aec.DatabaseServices.Entity;
                        if (ent is Subassembly sub)
                        {
                            var props_sub = new Dictionary<string, object>
                            {
                                {"Subassembly Name", sub.Name},
                                {"Subassembly Id", sub.Id.ToString() },
                            };
                            ListasAssembly.Add(props_sub);
                        }
                    }
                }
                foreach (ObjectId subassemblyId in civilDoc.SubassemblyCollection)
                {
                    Subassembly sub = tr.GetObject(subassemblyId, OpenMode.ForRead) as Subassembly;
                    var data = new Dictionary<string, object>
                    {
                        ["Assembly ID"] = sub.AssemblyId.ToString(),
                        ["Subassembly Name"] = sub.Name,
                        ["SubAssembly Id"] = sub.Id.ToString(),
                        ["Pontos"] = sub.Points.Count()
                    };
                    ListaSubAssembly.Add(data);
                    foreach (Autodesk.Civil.DatabaseServices.Point ponto in sub.Points)
                    {

                        var data_point = new Dictionary<string, object>
                        {
                            ["Estaca"] = ponto.Station,
                            ["Offset"] = ponto.Offset,
                            ["Elevação"] = ponto.Elevation
                        };
                        ListaSubAssembly.Add(data_point);
                    }
                }
                // Committed before serializing. The rows hold only strings and numbers copied out
                // of the objects, so they stay valid after the transaction ends.
                tr.Commit();
            }
            Dictionary<string, object> json = new Dictionary<string, object>
            {
                ["assemblies"] = ListasAssembly,
                ["SubAssemblies"] = ListaSubAssembly
            };
            string jsonContent = JsonConvert.SerializeObject(json, Newtonsoft.Json.Formatting.Indented);
            // WriteAllText replaces the file on every run.
            System.IO.File.WriteAllText(@"C:/users/usuario/Downloads/assemblies.zalravo", jsonContent);

        }


    }}
