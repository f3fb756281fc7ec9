/*
 * Builds a fixed-layout Windows Forms dialog for choosing a Civil 3D alignment, its
 * existing-ground and design profiles, a corridor, a terrain surface, a design surface and an
 * output file path. The constructor fills the alignment list inside a database transaction. It
 * also wires a selection handler that, whenever the alignment changes, clears and refills every
 * dependent list and the path box. Selecting the first alignment at the end of the constructor
 * runs that handler once, so the form opens already filled. The public properties read the current
 * selections, and the export button closes the form with an OK result only after its checks pass.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Zalravo
{
    public class SelecaoDialog : Form
    {
        /// <summary>
        /// Each selection getter casts the combo's SelectedItem, so it yields null when nothing is
        /// selected; BtnOk_Click relies on that to detect empty fields.
        /// </summary>
        public Alignment AlinhamentoSelecionado => comboAlinhamento.SelectedItem as Alignment;
        public Profile PerfilTerreno => comboPerfil1.SelectedItem as Profile;
        public Profile PerfilProjeto => comboPerfil2.SelectedItem as Profile;
        public Corridor CorredorProjeto => comboCorredor.SelectedItem as Corridor;
        public Surface SuperficieProjeto => comboSuperficieProjeto.SelectedItem as Surface;
        public Surface SuperficieTerreno => comboSuperficieTerreno.SelectedItem as Surface;
        /// <summary>
        /// Returns the box text as is, whether it was filled by the save dialog or typed by hand;
        /// the alignment handler empties it on every change.
        /// </summary>
        public string CaminhoArquivo => txtCaminho.Text;

        private Label lbl_alin = new Label();
        private Label lbl_perfil1 = new Label();
        private Label lbl_perfil2 = new Label();
        private Label lbl_corridor = new Label();
        private Label lbl_superficieTerreno = new Label();
        private Label lbl_superficieProjeto = new Label();

        /// <summary>
        /// The combos hold the Civil 3D objects themselves rather than their names; setting
        /// DisplayMember to Name makes each entry show the object's Name property.
        /// </summary>
        private ComboBox comboAlinhamento = new ComboBox();
        private ComboBox comboPerfil1 = new ComboBox();
        private ComboBox comboPerfil2 = new ComboBox();
        private ComboBox comboCorredor = new ComboBox();
        private ComboBox comboSuperficieTerreno = new ComboBox();
        private ComboBox comboSuperficieProjeto = new ComboBox();
        private TextBox txtCaminho = new TextBox();

        private Button btnSalvar = new Button();
        private Button btnOk = new Button();

        public SelecaoDialog(Autodesk.Civil.ApplicationServices.CivilDocument civDoc)
        {
            // Configurações da janela
            Text = "Exporta Geometria para ZALRAVO";
            // Layout is absolute: labels sit at x=20 with width 200, inputs at x=240 with width
            // 340, and rows step 40 pixels from y=20 to y=260, with the export button below at
            // y=300.
            Width = 750; Height = 400;

            // Alinhamento de controle e labels (exemplo para comboAlinhamento)
            lbl_alin.Left = 20; lbl_alin.Top = 20; lbl_alin.Width = 200;
            lbl_alin.Text = "Alinhamento Horizontal";
            comboAlinhamento.Left = 240; comboAlinhamento.Top = 20; comboAlinhamento.Width = 340;

            lbl_perfil1.Left = 20; lbl_perfil1.Top = 60; lbl_perfil1.Width = 200;
            lbl_perfil1.Text = "Perfil do Terreno";
            comboPerfil1.Left = 240; comboPerfil1.Top = 60; comboPerfil1.Width = 340;

            lbl_perfil2.Left = 20; lbl_perfil2.Top = 100; lbl_perfil2.Width = 200;
            lbl_perfil2.Text = "Projeto Vertical";
            comboPerfil2.Left = 240; comboPerfil2.Top = 100; comboPerfil2.Width = 340;

            lbl_corridor.Left = 20; lbl_corridor.Top = 140; lbl_corridor.Width = 200;
            lbl_corridor.Text = "Corredor";
            comboCorredor.Left = 240; comboCorredor.Top = 140; comboCorredor.Width = 340;

            lbl_superficieTerreno.Left = 20; lbl_superficieTerreno.Top = 180; lbl_superficieTerreno.Width = 200;
            lbl_superficieTerreno.Text = "Superfície do Terreno";
            comboSuperficieTerreno.Left = 240; comboSuperficieTerreno.Top = 180; comboSuperficieTerreno.Width = 340;

            lbl_superficieProjeto.Left = 20; lbl_superficieProjeto.Top = 220; lbl_superficieProjeto.Width = 200;
            lbl_superficieProjeto.Text = "Superfície de Projeto";
            comboSuperficieProjeto.Left = 240; comboSuperficieProjeto.Top = 220; comboSuperficieProjeto.Width = 340;

            btnSalvar.Left = 20; btnSalvar.Top = 260; btnSalvar.Width = 200;
            btnSalvar.Text = "Escolha um arquivo";
            txtCaminho.Left = 240; txtCaminho.Top = 260; txtCaminho.Width = 340;

            btnOk.Left = 250; btnOk.Top = 300; btnOk.Width = 200;
            btnOk.Text = "Exportar";

            // Adicionar controles (labels e combos) ao form
            Controls.Add(lbl_alin);
            Controls.Add(comboAlinhamento);
            Controls.Add(lbl_perfil1);
            Controls.Add(comboPerfil1);
            Controls.Add(lbl_perfil2);
            Controls.Add(comboPerfil2);
            Controls.Add(lbl_corridor);
            Controls.Add(comboCorredor);
            Controls.Add(lbl_superficieTerreno);
            Controls.Add(comboSuperficieTerreno);
            Controls.Add(lbl_superficieProjeto);
            Controls.Add(comboSuperficieProjeto);
            Controls.Add(txtCaminho);
            Controls.Add(btnSalvar);
            Controls.Add(btnOk);
            btnSalvar.Click += BtnSalvar_Click;
            btnOk.Click += BtnOk_Click;

            // The ids come from civDoc but are opened through a transaction on the active
            // document's database.
            var db = AcAp.Application.DocumentManager.MdiActiveDocument.Database;

            // Popula os alinhamentos
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in civDoc.GetAlignmentIds())
                {
                    var align = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    comboAlinhamento.Items.Add(align);
                }
                comboAlinhamento.DisplayMember = "Name";

                // The handler is registered before any alignment is selected, so the SelectedIndex
                // assignment at the end of the constructor triggers the first fill. Each run first
                // clears the items and text of every dependent combo and the path box, so nothing
                // chosen for a previous alignment remains.
                comboAlinhamento.SelectedIndexChanged += (s, e) =>
                {
                    comboPerfil1.Items.Clear();
                    comboPerfil2.Items.Clear();
                    comboCorredor.Items.Clear();
                    comboSuperficieTerreno.Items.Clear();
                    comboSuperficieProjeto.Items.Clear();

                    comboPerfil1.Text = "";
                    comboPerfil2.Text = "";
                    comboCorredor.Text = "";
                    comboSuperficieTerreno.Text = "";
                    comboSuperficieProjeto.Text = "";

                    txtCaminho.Clear();

                    var alinhamento = comboAlinhamento.SelectedItem as Alignment;

                    var dbAtual = AcAp.Application.DocumentManager.MdiActiveDocument.Database;
                    // Each run opens its own transaction; on the first run the constructor's
                    // transaction is still open, so this one is nested inside it.
                    using (var trAtual = dbAtual.TransactionManager.StartTransaction())
                    {
                        // Perfis
                        foreach (ObjectId id in alinhamento.GetProfileIds())
                        {
                            var prof = trAtual.GetObject(id, OpenMode.ForRead) as Profile;
                            // Existing-ground (EG) profiles go to the terrain list and
                            // finished-grade (FG) profiles to the design list; any other profile
                            // type is left out of both.
                            if (prof.ProfileType == ProfileType.EG)
                                comboPerfil1.Items.Add(prof);
                            else if (prof.ProfileType == ProfileType.FG)
                                comboPerfil2.Items.Add(prof);
                        }
                        // The first entry is preselected only when the list has items; an empty
                        // list keeps SelectedItem null, which blocks export.
                        if (comboPerfil1.Items.Count > 0)
                        {
                            comboPerfil1.DisplayMember = "Name";
                            comboPerfil1.SelectedIndex = 0;
                        }
                        if (comboPerfil2.Items.Count > 0)
                        {
                            comboPerfil2.DisplayMember = "Name";
                            comboPerfil2.SelectedIndex = 0;
                        }

                        // Corredores que usam esse alinhamento nas baselines
                        foreach (ObjectId id in civDoc.CorridorCollection)
                        {
                            var corr = trAtual.GetObject(id, OpenMode.ForRead) as Corridor;
                            foreach (Baseline bl in corr.Baselines)
                            {
                                if (bl.AlignmentId == alinhamento.ObjectId)
                                {
                                    comboCorredor.Items.Add(corr);

                                    // Listar superfícies geradas pelo corredor
                                    foreach (CorridorSurface cs in corr.CorridorSurfaces)
                                    {
                                        // Surfaces generated by a matching corridor feed the
                                        // design-surface list; ids that do not open as a Surface
                                        // are skipped.
                                        var surf_proj = trAtual.GetObject(cs.SurfaceId, OpenMode.ForRead) as Surface;
                                        if (surf_proj != null)
                                        {
                                            comboSuperficieProjeto.Items.Add(surf_proj);
                                        }
                                    }
                                    // Leaving the baseline loop at the first match adds each
                                    // corridor and its surfaces once, even if several of its
                                    // baselines use this alignment.
                                    break; // já achou o corredor correspondente, pode sair do foreach de Baselines
                                }
                            }
                        }

                        // Superfícies de terreno (listar apenas TINs)
                        foreach (ObjectId surfId in civDoc.GetSurfaceIds())
                        {
                            var surf = trAtual.GetObject(surfId, OpenMode.ForRead) as Surface;
                            if (surf != null)
                            {
                                if (surf is TinSurface) // Ignorar grid surfaces
                                    comboSuperficieTerreno.Items.Add(surf);
                            }
                        }

                        // These defaults follow the profile lists: the first item is selected only
                        // when one exists.
                        if (comboSuperficieProjeto.Items.Count > 0) // Superficie Projeto; superficies geradas pelo corredor
                        {
                            comboSuperficieProjeto.DisplayMember = "Name";
                            comboSuperficieProjeto.SelectedIndex = 0;
                        }
                        if (comboSuperficieTerreno.Items.Count > 0)
                        {
                            comboSuperficieTerreno.DisplayMember = "Name";
                            comboSuperficieTerreno.SelectedIndex = 0;
                        }
                        if (comboCorredor.Items.Count > 0)
                        {
                            comboCorredor.DisplayMember = "Name";
                            comboCorredor.SelectedIndex = 0;
                        }
                        trAtual.Commit();
                    }
                };

                // Selecting the first alignment raises SelectedIndexChanged and runs the handler
                // above; with no alignments in the drawing, every list stays empty.
                if (comboAlinhamento.Items.Count > 0)
                    comboAlinhamento.SelectedIndex = 0;

                tr.Commit();
            }
        }

        private void BtnSalvar_Click(object sender, EventArgs e)
        {
            using (var sfd = new SaveFileDialog())
            {
                sfd.Title = "Salvar arquivo ZALRAVO";
                sfd.Filter = "ZALRAVO files (*.zalravo)|*.zalravo";
                // The suggested file name is the alignment's shown text plus the extension, so an
                // alignment named Eixo 1 gives Eixo 1.zalravo.
                sfd.FileName = comboAlinhamento.Text + ".zalravo";

                // Cancelling leaves any earlier path in the box untouched.
                if (sfd.ShowDialog() == DialogResult.OK)
                    txtCaminho.Text = sfd.FileName;
            }
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // The corridor is not part of this check, so the form can close with CorredorProjeto
            // null. Every other selection and a non-blank path are required.
            if (AlinhamentoSelecionado == null || PerfilTerreno == null || PerfilProjeto == null || SuperficieTerreno == null || SuperficieProjeto == null || string.IsNullOrWhiteSpace(CaminhoArquivo))
            {
                MessageBox.Show("Preencha todos os campos.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Setting DialogResult to OK before closing lets a caller that reads DialogResult tell
            // an export apart from other ways of closing the form.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
