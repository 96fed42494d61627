/*
 * Shows a status window for the print agent: a summary label, a list of printers, a list of recent
 * jobs and a button that runs a test-print callback supplied by the caller. The constructor only
 * builds the layout. AtualizarDados takes a diagnostic dictionary of nested dictionaries and
 * object arrays, then rewrites the label and rebuilds both lists from scratch on each call. A user
 * close only hides the form, so the same instance can be shown and refreshed again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

class StatusForm : Form {
    /// <summary>
    /// Kept only so every refresh can repeat the MAC and server base in the summary line; neither
    /// is used for any request here.
    /// </summary>
    readonly string _mac, _apiBase;
    private readonly Label _lblResumo = new Label();
    private readonly ListView _lvJobs = new ListView();
    private readonly ListView _lvImpressoras = new ListView();

    public StatusForm(string mac, string apiBase, Action onTeste) {
        _mac = mac; _apiBase = apiBase;
        Text = MarcaTray.Print + " — Gerenciador de Impressão"; Width = 860; Height = 560;
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9);

        _lblResumo.Dock = DockStyle.Top; _lblResumo.Height = 64; _lblResumo.Padding = new Padding(10, 8, 10, 4);
        _lblResumo.Text = "Carregando...";

        Label lblImp = new Label(); lblImp.Dock = DockStyle.Top; lblImp.Height = 22; lblImp.Padding = new Padding(10, 4, 0, 0);
        lblImp.Text = "Impressoras sob responsabilidade deste computador:";
        _lvImpressoras.Dock = DockStyle.Top; _lvImpressoras.Height = 110; _lvImpressoras.View = View.Details; _lvImpressoras.FullRowSelect = true;
        _lvImpressoras.Columns.Add("Apelido", 200); _lvImpressoras.Columns.Add("Nome no Windows", 220);
        _lvImpressoras.Columns.Add("Conexão", 90); _lvImpressoras.Columns.Add("Endereço", 180); _lvImpressoras.Columns.Add("Ativa", 60);

        Label lblJobs = new Label(); lblJobs.Dock = DockStyle.Top; lblJobs.Height = 22; lblJobs.Padding = new Padding(10, 4, 0, 0);
        lblJobs.Text = "Jobs recentes:";
        _lvJobs.Dock = DockStyle.Fill; _lvJobs.View = View.Details; _lvJobs.FullRowSelect = true;
        _lvJobs.Columns.Add("Criado", 120); _lvJobs.Columns.Add("Impressora", 150); _lvJobs.Columns.Add("Resumo", 170);
        _lvJobs.Columns.Add("Status", 100); _lvJobs.Columns.Add("Tent.", 45); _lvJobs.Columns.Add("Processado por / Erro", 230);

        FlowLayoutPanel pnlBtn = new FlowLayoutPanel(); pnlBtn.Dock = DockStyle.Bottom; pnlBtn.Height = 42;
        pnlBtn.FlowDirection = FlowDirection.RightToLeft; pnlBtn.Padding = new Padding(6);
        Button btnTeste = new Button(); btnTeste.Text = "Imprimir página de teste"; btnTeste.Width = 180;
        btnTeste.Click += delegate { onTeste(); };
        pnlBtn.Controls.Add(btnTeste);

        // WinForms docks controls from the last added to the first, so pnlBtn claims the bottom,
        // then the summary, printer label, printer list and jobs label stack downward from the
        // top. _lvJobs is added first so its Fill takes only the space left over.
        Controls.Add(_lvJobs); Controls.Add(lblJobs); Controls.Add(_lvImpressoras); Controls.Add(lblImp); Controls.Add(_lblResumo); Controls.Add(pnlBtn);
    }

    /// <summary>
    /// Only a close started by the user is cancelled; other close reasons, such as Windows shutting
    /// down, reach the base call uncancelled and close normally.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }   // X apenas esconde a janela, não encerra o app
        base.OnFormClosing(e);
    }

    /// <summary>
    /// diag must not be null. A missing or non-dictionary "equipamento" or "agente" entry falls
    /// back to the placeholder text rather than failing.
    /// </summary>
    public void AtualizarDados(Dictionary<string, object> diag, bool servicoRodando) {
        Dictionary<string, object> equip = diag.ContainsKey("equipamento") ? diag["equipamento"] as Dictionary<string, object> : null;
        Dictionary<string, object> ag = diag.ContainsKey("agente") ? diag["agente"] as Dictionary<string, object> : null;

        string nomeTerm = (equip != null) ? TrayContext.GetStr(equip, "nome") : "(não cadastrado)";
        string versao = (ag != null) ? TrayContext.GetStr(ag, "version") : "?";
        string ultimoContato = (ag != null) ? TrayContext.GetStr(ag, "ultimoHeartbeat") : "";
        string when = ""; DateTime dt;
        // A timestamp without a zone is taken as UTC and then shown in local time, so 12:00:00
        // displays as 09:00:00 on a machine at UTC−3. If parsing fails, when stays empty and the
        // last-contact part is left out.
        if (DateTime.TryParse(ultimoContato, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out dt)) {
            DateTime local = dt.ToLocalTime(); when = local.ToString("dd/MM/yyyy HH:mm:ss");
        }
        // MarcaTray.Revenda only switches the wording of the service label. Pendentes and Falhas
        // are read from the top level of diag.
        _lblResumo.Text = "Terminal: " + nomeTerm + "    MAC: " + _mac + "    Servidor: " + _apiBase + "\r\n"
            + (MarcaTray.Revenda ? "Serviço de impressão: " : "Serviço ElriTiaAgent: ") + (servicoRodando ? "RODANDO" : "PARADO") + "    Agente: v" + versao
            + (when != "" ? "    Último contato: " + when : "")
            + "\r\nPendentes: " + TrayContext.GetInt(diag, "pendentes") + "    Falhas: " + TrayContext.GetInt(diag, "falhas");

        // BeginUpdate suspends redrawing while the list is cleared and refilled, and EndUpdate at
        // the end of the loop resumes it.
        _lvImpressoras.BeginUpdate(); _lvImpressoras.Items.Clear();
        object[] impArr = diag.ContainsKey("impressoras") ? diag["impressoras"] as object[] : null;
        if (impArr != null) {
            foreach (object io in impArr) {
                Dictionary<string, object> imp = io as Dictionary<string, object>;
                // Array entries that are not dictionaries are skipped silently instead of
                // producing blank rows.
                if (imp == null) continue;
                ListViewItem it = new ListViewItem(TrayContext.GetStr(imp, "apelido"));
                it.SubItems.Add(TrayContext.GetStr(imp, "nome"));
                it.SubItems.Add(TrayContext.GetStr(imp, "conexao"));
                it.SubItems.Add(TrayContext.GetStr(imp, "endereco"));
                // Only the exact text "True" shows as Sim, so "true" or an empty value shows as
                // Não.
                it.SubItems.Add(TrayContext.GetStr(imp, "ativo") == "True" ? "Sim" : "Não");
                _lvImpressoras.Items.Add(it);
            }
        }
        _lvImpressoras.EndUpdate();

        _lvJobs.BeginUpdate(); _lvJobs.Items.Clear();
        object[] jobsArr = diag.ContainsKey("jobsRecentes") ? diag["jobsRecentes"] as object[] : null;
        if (jobsArr != null) {
            foreach (object jo in jobsArr) {
                Dictionary<string, object> j = jo as Dictionary<string, object>;
                if (j == null) continue;
                string criado = TrayContext.GetStr(j, "dtCriacao"); DateTime cd;
                // Unlike the heartbeat, this parses in the current culture with no UTC adjustment.
                // A value that fails to parse is shown as received.
                if (DateTime.TryParse(criado, out cd)) criado = cd.ToString("dd/MM HH:mm:ss");
                ListViewItem it = new ListViewItem(criado);
                string imp = TrayContext.GetStr(j, "impressoraApelido");
                // The printer alias is preferred, and the Windows name is shown only when the
                // alias is empty.
                it.SubItems.Add(imp != "" ? imp : TrayContext.GetStr(j, "impressoraNome"));
                it.SubItems.Add(TrayContext.GetStr(j, "resumo"));
                string st = TrayContext.GetStr(j, "status"); it.SubItems.Add(st);
                it.SubItems.Add(TrayContext.GetStr(j, "tentativas"));
                string erro = TrayContext.GetStr(j, "erro");
                // When an error is present it replaces the processed-by value in the last column.
                it.SubItems.Add(erro != "" ? erro : TrayContext.GetStr(j, "processadoPor"));
                // FALHA is drawn red and CONCLUIDO green. Any other status, including an empty
                // one, is drawn in goldenrod.
                if (st == "FALHA") it.ForeColor = Color.Firebrick;
                else if (st == "CONCLUIDO") it.ForeColor = Color.SeaGreen;
                else it.ForeColor = Color.Goldenrod;
                _lvJobs.Items.Add(it);
            }
        }
        _lvJobs.EndUpdate();
    }
}
