/*
 * Drives the plug-in's export end to end on stub drawings. Each test builds a Database and runs
 * the "Zalravo" command by the same reflection path the host uses. A Windows Forms timer answers
 * the modal SelecaoDialog by typing a path and clicking Exportar, and the test then parses the
 * .zalravo JSON files written. The responder has to be started before the command, which blocks
 * inside the modal dialog. Parallel runs are off for the assembly because the active document is
 * one static slot shared by every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using Xunit;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalravo
{
    public class ExportacaoTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test writes to its own random temp folder,
        /// which Dispose removes with its files.
        /// </summary>
        private readonly string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose() => Directory.Delete(pasta, true);

        // Torna o desenho ativo e roda o comando como o hospedeiro o roda
        internal static void Executar(Database db, string comando)
        {
            // The plug-in reads the drawing from the static active document, so this must be set
            // first; commands are then looked up by name, ignoring case.
            AcAp.Application.DocumentManager.MdiActiveDocument = new Document(db);
            Hospedeiro.ExecutarComando(Hospedeiro.CarregarPlugin(typeof(ExportaEixoComDialog).Assembly.Location), comando);
        }

        // Responde ao diálogo aberto pelos seus próprios controles, uma resposta por vez; um aviso é fechado e contado
        private static Func<int> Responder(params Action<SelecaoDialog>[] respostas)
        {
            int avisos = 0, proxima = 0;
            bool respondendo = false;
            // A Windows Forms timer ticks on the UI thread through the message loop, which keeps
            // running inside the modal loops of the dialog and its warnings.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // A warning is known only by its title "Aviso" and is closed before any response
                // is given, so a response never lands while a warning is open.
                var aviso = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Aviso");
                var dlg = Application.OpenForms.OfType<SelecaoDialog>().FirstOrDefault();
                if (aviso != null)
                {
                    avisos++;
                    aviso.Close();
                }
                else if (dlg != null && !respondendo)
                {
                    // Fora do tick, para que o timer siga durante o aviso modal
                    respondendo = true;
                    // There must be at least as many responses as times the dialog waits for one,
                    // or the index runs past the array. The timer stops only after the last
                    // response returns.
                    var resposta = respostas[proxima++];
                    dlg.BeginInvoke((Action)(() =>
                    {
                        resposta(dlg);
                        respondendo = false;
                        if (proxima == respostas.Length)
                            timer.Stop();
                    }));
                }
            };
            timer.Start();
            return () => avisos;
        }

        /// <summary>
        /// Takes the control added right after the label with this text, so each combo must follow
        /// its label in the Controls order; otherwise the cast throws or the wrong combo is read.
        /// </summary>
        private static ComboBox Combo(Form dlg, string rotulo) => (ComboBox)dlg.Controls[dlg.Controls.IndexOf(dlg.Controls.Cast<Control>().First(c => c.Text == rotulo)) + 1];

        private static string[] Nomes(Form dlg, string rotulo) => Combo(dlg, rotulo).Items.Cast<Autodesk.Aec.DatabaseServices.Entity>().Select(o => o.Name).ToArray();

        private static void Exportar(Form dlg, string caminho)
        {
            dlg.Controls.OfType<TextBox>().Single().Text = caminho;
            dlg.Controls.OfType<Button>().First(b => b.Text == "Exportar").PerformClick();
        }

        // Exporta o desenho pelo comando Zalravo e lê o arquivo pedido ("", " - MDT" ou " - Cortes e Aterros")
        private Func<string, JObject> Exportar(Database db)
        {
            // Must come before Executar, which blocks in the modal dialog until the response
            // clicks Exportar and the command finishes.
            Responder(dlg => Exportar(dlg, Path.Combine(pasta, "eixo.zalravo")));
            Executar(db, "Zalravo");
            return sufixo => JObject.Parse(File.ReadAllText(Path.Combine(pasta, "eixo" + sufixo + ".zalravo")));
        }

        internal static TinSurface Superficie(string nome, double cota, params (int, int, int)[] triangulos)
        {
            // Corners of a 20 m square: 0 (0,0), 1 (20,0), 2 (0,20), 3 (20,20). The default
            // triangles (0,1,3) and (0,3,2) cover it all, while (0,1,2) keeps only the half where
            // x + y ≤ 20.
            var pontos = new[] { new Point3d(0, 0, cota), new Point3d(20, 0, cota), new Point3d(0, 20, cota), new Point3d(20, 20, cota) };
            return new TinSurface(nome, pontos, triangulos.Length > 0 ? triangulos : new[] { (0, 1, 3), (0, 3, 2) });
        }

        // Um desenho com o terreno e, para cada eixo, os seus perfis EG e FG e um corredor com a sua superfície
        internal static Database Desenho(TinSurface terreno, params (Alignment Eixo, TinSurface Projeto)[] eixos)
        {
            var db = new Database();
            db.Add(terreno);
            // Ids follow the order of Add, and the design surface is added inside the call before
            // its Corridor. The ids run terrain first, then per alignment: alignment, EG, FG,
            // design surface, corridor.
            foreach (var (eixo, projeto) in eixos)
            {
                ObjectId id = db.Add(eixo);
                db.Add(new Profile("EG " + eixo.Name, id, ProfileType.EG, (eixo.StartingStation, 100), (eixo.EndingStation, 100)));
                db.Add(new Profile("FG " + eixo.Name, id, ProfileType.FG, (eixo.StartingStation, 101), (eixo.EndingStation, 101)));
                db.Add(new Corridor("Corredor " + eixo.Name, new[] { id }, new[] { db.Add(projeto) }));
            }
            return db;
        }

        /// <summary>
        /// A 20 m straight on y = 10 from x = 0 to x = 20, across the middle of the Superficie
        /// square.
        /// </summary>
        private static Alignment Reta(string nome) => new Alignment(nome, 0, new AlignmentLine(new Point2d(0, 10), 0, 20));

        [Fact]
        public void ZalravoExportaOEixoOTerrenoEOsCortesEAterrosDoDesenhoDeExemplo()
        {
            var ler = Exportar(DesenhoExemplo.Criar());

            JObject eixo = ler("");
            Assert.Equal("Eixo Principal", (string)eixo["alinhamento"]);
            var estacas = eixo["eixo"].Select(p => (double)p["station"]).ToList();
            Assert.Equal(estacas.OrderBy(e => e).Distinct(), estacas);
            // Stations every 5 m from 0 to 340, plus 112.35, the end of the first tangent (PC),
            // and 244.25 = 112.35 + 131.9, the end of the arc (PT), merged in order.
            Assert.Equal(Enumerable.Range(0, 69).Select(i => i * 5.0).Concat(new[] { 112.35, 244.25 }).OrderBy(e => e), estacas);
            Assert.Equal(new[] { "PC", "PT" }, eixo["eixo"].Where(p => p["PN"] != null).Select(p => (string)p["PN"]));
            Assert.Equal(new[] { "Tangente", "Circular", "Tangente" }, eixo["segmentos"].Select(s => (string)s["tipo"]));
            // Entry 2 is station 10, where the FG line falling from 100.2 at station 0 to 99.0 at
            // the end is expected to read 100.16.
            Assert.Equal(100.16, (double)eixo["eixo"][2]["greide"]);
            // At station 0 the alignment is at (1000, 2000), where the terrain formula gives 100 +
            // 2.5·sin 0 + 0.03·0 = 100.
            Assert.Equal(new[] { 100.2, 100.0 }, new[] { (double)eixo["eixo"][0]["greide"], (double)eixo["eixo"][0]["perfil"] });
            // There are two points at each of the 70 stations taken every 5 m, giving 140, and two
            // triangles for each of the 69 gaps, giving 138.
            Assert.Equal(140, eixo["TIN_Projeto"]["Vertices"].Count());
            Assert.Equal(138, eixo["TIN_Projeto"]["Triangles"].Count());

            JObject mdt = ler(" - MDT");
            Assert.Equal(75 * 31, mdt["Vertices"].Count());
            Assert.Equal(74 * 30 * 2, mdt["Triangles"].Count());

            var corpos = ler(" - Cortes e Aterros")["terrenos"];
            Assert.Equal(new[] { "Corte 1", "Aterro 1", "Corte 2", "Aterro 2" }, corpos.Select(t => (string)t["Nome"]));
            Assert.Equal(new[] { "C", "A", "C", "A" }, corpos.Select(t => (string)t["Tipo"]));
            Assert.All(corpos, t => Assert.True((double)t["Volume"] > 4 && t["Faces"].Any()));
        }

        [Fact]
        public void DialogoListaOQueEstaNoAlinhamentoEscolhidoEExigeOCaminho()
        {
            // Eixo A and Eixo B get full sets. Eixo C has only an EG profile, with no FG and no
            // corridor, so that it triggers a warning later.
            var db = Desenho(Superficie("Terreno", 100), (Reta("Eixo A"), Superficie("Projeto A", 95)), (Reta("Eixo B"), Superficie("Projeto B", 95)));
            db.Add(new Profile("EG Eixo C", db.Add(Reta("Eixo C")), ProfileType.EG, (0, 100), (20, 100)));
            AcAp.Application.DocumentManager.MdiActiveDocument = new Document(db);
            using (var dlg = new SelecaoDialog(CivilApplication.ActiveDocument))
            {
                Assert.Equal(new[] { "Eixo A", "Eixo B", "Eixo C" }, Nomes(dlg, "Alinhamento Horizontal"));
                Assert.Equal("Projeto A", dlg.SuperficieProjeto.Name);
                dlg.Controls.OfType<TextBox>().Single().Text = "eixo.zalravo";

                Combo(dlg, "Alinhamento Horizontal").SelectedIndex = 1;
                // Choosing Eixo B narrows the profile, corridor and design-surface lists to Eixo
                // B, while the terrain list keeps every surface.
                Assert.Equal(new[] { "EG Eixo B" }, Nomes(dlg, "Perfil do Terreno"));
                Assert.Equal(new[] { "FG Eixo B" }, Nomes(dlg, "Projeto Vertical"));
                Assert.Equal(new[] { "Corredor Eixo B" }, Nomes(dlg, "Corredor"));
                Assert.Equal(new[] { "Projeto B" }, Nomes(dlg, "Superfície de Projeto"));
                Assert.Equal(new[] { "Terreno", "Projeto A", "Projeto B" }, Nomes(dlg, "Superfície do Terreno"));
                Assert.Equal(new[] { "Eixo B", "EG Eixo B", "FG Eixo B", "Terreno", "Projeto B" },
                    new Autodesk.Aec.DatabaseServices.Entity[] { dlg.AlinhamentoSelecionado, dlg.PerfilTerreno, dlg.PerfilProjeto, dlg.SuperficieTerreno, dlg.SuperficieProjeto }.Select(o => o.Name));
                // Text typed in the box is not yet in CaminhoArquivo; it stays empty until
                // Exportar is clicked.
                Assert.Equal("", dlg.CaminhoArquivo);

                // Sem caminho, ou num eixo sem greide nem corredor: avisa e fica aberto; com tudo, fecha com OK
                var avisos = Responder(d => Exportar(d, ""),
                    d => { Combo(d, "Alinhamento Horizontal").SelectedIndex = 2; Exportar(d, Path.Combine(pasta, "c.zalravo")); },
                    d => { Combo(d, "Alinhamento Horizontal").SelectedIndex = 1; Exportar(d, Path.Combine(pasta, "b.zalravo")); });
                // An empty path gives a warning. Eixo C with a path gives a warning for its
                // missing FG and corridor. Eixo B with a path closes with OK, so there are two
                // warnings in all.
                Assert.Equal(DialogResult.OK, Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg));
                Assert.Equal(2, avisos());
            }
        }

        [Fact]
        public void EixoTrazCadaTipoDeEntidadeComOsSeusPontosNotaveis()
        {
            var tangente1 = new AlignmentLine(new Point2d(0, 10), 0, 52.3);
            var espiral1 = new AlignmentSpiral(tangente1.EndPoint, 0, double.PositiveInfinity, 100, 31.1, false);
            var arco = new AlignmentArc(espiral1.EndPoint, espiral1.EndDirection, 100, 40.7, false);
            var espiral2 = new AlignmentSpiral(arco.EndPoint, arco.EndDirection, 100, double.PositiveInfinity, 30.4, false);
            var tangente2 = new AlignmentLine(espiral2.EndPoint, espiral2.EndDirection, 41.2);
            var scs = new AlignmentSCS(tangente2.EndPoint, tangente2.Direction, 30.3, 150, 40.9, 30.6, true);
            var eixo = new Alignment("Eixo", 0, tangente1, espiral1, arco, espiral2, tangente2, scs, new AlignmentLine(scs.EndPoint, scs.SpiralOut.EndDirection, 50));

            JObject exportado = Exportar(Desenho(Superficie("Terreno", 100), (eixo, Superficie("Projeto", 95))))("");

            Assert.Equal(new[] { "Tangente", "Espiral", "Circular", "Espiral", "Tangente", "SCS", "Tangente" }, exportado["segmentos"].Select(s => (string)s["tipo"]));
            var notaveis = exportado["eixo"].Where(p => p["PN"] != null).ToList();
            Assert.Equal(new[] { "TS", "ST", "PT", "ST", "TS", "SC", "CS", "ST" }, notaveis.Select(p => (string)p["PN"]));
            // Running sums of the segment lengths: 52.3, +31.1 = 83.4, +40.7 = 124.1, +30.4 =
            // 154.5, +41.2 = 195.7, +30.3 = 226.0, +40.9 = 266.9 and +30.6 = 297.5. The SCS gives
            // three of these points.
            Assert.Equal(new[] { 52.3, 83.4, 124.1, 154.5, 195.7, 226.0, 266.9, 297.5 }, notaveis.Select(p => (double)p["station"]));
            // Index 5 is SC at 226.0, the start of the SCS arc, and its x is expected rounded to
            // three decimals.
            Assert.Equal(Math.Round(scs.Arc.StartPoint.X, 3), (double)notaveis[5]["x"]);
            Assert.Equal(new[] { 101.0, 100.0 }, new[] { (double)notaveis[5]["greide"], (double)notaveis[5]["perfil"] });
            Assert.Equal("D", (string)exportado["segmentos"][5]["Sentido"]);
        }

        [Fact]
        public void PontoNotavelEmEstacaRedondaOuForaDosPerfisFicaNoEixo()
        {
            var tangente1 = new AlignmentLine(new Point2d(0, 10), 0, 20);
            var espiral1 = new AlignmentSpiral(tangente1.EndPoint, 0, double.PositiveInfinity, 100, 10, false);
            var arco = new AlignmentArc(espiral1.EndPoint, espiral1.EndDirection, 100, 15, false);
            var espiral2 = new AlignmentSpiral(arco.EndPoint, arco.EndDirection, 100, double.PositiveInfinity, 10, false);
            var tangente2 = new AlignmentLine(espiral2.EndPoint, espiral2.EndDirection, 10);
            var scs = new AlignmentSCS(tangente2.EndPoint, tangente2.Direction, 10, 150, 15, 10, true);
            var eixo = new Alignment("Eixo", 0, tangente1, espiral1, arco, espiral2, tangente2, scs, new AlignmentLine(scs.EndPoint, scs.SpiralOut.EndDirection, 10));
            // O terreno começa depois da primeira tangente e o greide acaba antes do fim da primeira espiral
            var db = new Database();
            db.Add(Superficie("Terreno", 100));
            ObjectId id = db.Add(eixo);
            db.Add(new Profile("EG", id, ProfileType.EG, (12, 100), (25, 100)));
            db.Add(new Profile("FG", id, ProfileType.FG, (0, 101), (22, 101)));
            db.Add(new Corridor("Corredor", new[] { id }, new[] { db.Add(Superficie("Projeto", 95)) }));

            var notaveis = Exportar(db)("")["eixo"].Where(p => p["PN"] != null).ToList();

            Assert.Equal(new[] { "TS", "ST", "PT", "ST", "TS", "SC", "CS", "ST" }, notaveis.Select(p => (string)p["PN"]));
            // Lengths of 20, 10, 15, 10, 10, 10, 15 and 10 put every notable point on a multiple
            // of 5, where a regular 5 m station also falls.
            Assert.Equal(new[] { 20.0, 30, 45, 55, 65, 75, 90, 100 }, notaveis.Select(p => (double)p["station"]));
            // Only station 20 lies inside both profiles (EG from 12 to 25, FG from 0 to 22). From
            // 30 on, both are outside and read 0.
            Assert.Equal(new[] { 101.0, 100.0 }.Concat(Enumerable.Repeat(0.0, 14)), notaveis.SelectMany(p => new[] { (double)p["greide"], (double)p["perfil"] }));
        }

        [Fact]
        public void CorpoAntesDoInicioOuDepoisDoFimDoEixoFicaNaEstacaDaPonta()
        {
            // Um corte antes do início e um aterro depois do fim de um eixo de x = 6 a x = 12
            var terreno = new TinSurface("Terreno", new[] { new Point3d(1, 2, 100), new Point3d(5, 2, 100), new Point3d(1, 8, 100),
                new Point3d(18, 18, 90), new Point3d(14, 18, 90), new Point3d(18, 12, 90) }, new[] { (0, 1, 2), (3, 4, 5) });
            var eixo = new Alignment("Eixo", 0, new AlignmentLine(new Point2d(6, 10), 0, 6));

            // Terrain at 100 above the design at 95 forms a cut, and terrain at 90 below it forms
            // a fill. The cut lies at x 1 to 5, before the alignment's start, and the fill at x 14
            // to 18, past its end, so they are expected at stations 0 and 6.
            var corpos = Exportar(Desenho(terreno, (eixo, Superficie("Projeto", 95))))(" - Cortes e Aterros")["terrenos"];

            Assert.Equal(new[] { "Corte 1", "Aterro 1" }, corpos.Select(t => (string)t["Nome"]));
            Assert.Equal(new[] { 0.0, 6.0 }, corpos.Select(t => (double)t["EstacaRepresentativa"]));
        }

        [Fact]
        public void TrianguloDoTerrenoForaDaSuperficieDeProjetoFicaDeFora()
        {
            var terreno = new TinSurface("Terreno", new[] { new Point3d(2, 2, 100), new Point3d(8, 2, 100), new Point3d(2, 8, 100),
                new Point3d(18, 18, 100), new Point3d(12, 18, 100), new Point3d(18, 12, 100) }, new[] { (0, 1, 2), (3, 4, 5) });
            // The design surface keeps only triangle (0,1,2), where x + y ≤ 20. The first terrain
            // triangle lies inside it, and the second, with x + y ≥ 30, lies outside.
            var ler = Exportar(Desenho(terreno, (Reta("Eixo"), Superficie("Projeto", 95, (0, 1, 2)))));

            Assert.Equal(2, ler(" - MDT")["Triangles"].Count());
            var corpo = ler(" - Cortes e Aterros")["terrenos"].Single();
            // The volume of 90 is the plan area 6 × 6 / 2 = 18 times the 5 m between 100 and 95.
            // Station 4 is the centroid x, (2 + 8 + 2) / 3, along the straight, and the six
            // vertices are three at the base and three at the top.
            Assert.Equal(new object[] { "Corte 1", "C", 90.0, 4.0, 6 }, new object[] { (string)corpo["Nome"], (string)corpo["Tipo"], (double)corpo["Volume"], (double)corpo["EstacaRepresentativa"], corpo["Vertices"].Count() });
        }
    }
}
