/*
 * Runs the tray against the ERP server started by ServidorErp, which xUnit shares across this
 * class through IClassFixture; each scenario rewrites the server's data file. Bandeja starts each
 * test with no terminals, a fresh folder and a tray whose MAC is read back, so Cadastrar can
 * register that exact MAC. Ajuda.Atualizar then forces a refresh and waits for it to be applied
 * before the tooltip, icon colour, balloons or status window are checked.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Estado, janela de status e página de teste contra o servidor ERP substituto.
public class ErpTestes : IClassFixture<ServidorErp>
{
    /// <summary>
    /// One server for the whole class; it is killed when xUnit disposes the fixture after the last
    /// test.
    /// </summary>
    private readonly ServidorErp _erp;

    public ErpTestes(ServidorErp erp)
    {
        _erp = erp;
    }

    private static object Job(int id, int impressora, string status, string criado)
    {
        // erro is set only for FALHA; every other status carries null.
        return new { id = id, impressora = impressora, dtCriacao = criado, resumo = "Venda " + id, status = status, tentativas = 1,
            erro = status == "FALHA" ? "Impressora offline" : null, processadoPor = "CAIXA 01" };
    }

    private void Cadastrar(string mac, DateTime heartbeat, params object[] jobs)
    {
        // Replaces the whole data file with one terminal holding three printers, the third
        // inactive, so jobs from an earlier call are gone unless passed again.
        _erp.Gravar(new JavaScriptSerializer().Serialize(new { terminais = new[] { new {
            // The heartbeat is written with a literal Z and no conversion, so callers pass UTC
            // times.
            mac = mac, nome = "CAIXA 01",
            agente = new { version = "2.3.1", ultimoHeartbeat = heartbeat.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
            impressoras = new[] {
                new { id = 1, apelido = "Cupom caixa", nome = "EPSON TM-T20", conexao = "USB", endereco = "USB001", ativo = true },
                new { id = 2, apelido = "Cozinha", nome = "Bematech MP-4200", conexao = "REDE", endereco = "cozinha:9100", ativo = true },
                new { id = 3, apelido = "Balcão", nome = "Elgin i9", conexao = "USB", endereco = "USB002", ativo = false } },
            jobs = jobs } } }));
    }

    private TrayContext Bandeja(out string mac)
    {
        _erp.Gravar("{\"terminais\":[]}");
        _erp.Configurar();
        var bandeja = new TrayContext();
        // The MAC is read from the tray's private field so the data file can match it.
        mac = Ajuda.Campo<string>(bandeja, "_mac");
        // Waits for the startup refresh, so the first assertions see the unregistered state.
        Ajuda.EsperarAtualizacao(bandeja);
        return bandeja;
    }

    [Fact]
    public void EstadoDoTerminalEBalaoQuandoAsFalhasSobem()
    {
        string mac;
        var bandeja = Bandeja(out mac);
        var icone = Ajuda.Icone(bandeja);
        Assert.StartsWith("Sollavik Print — terminal não cadastrado no ERP (MAC ", icone.Text);
        Assert.Equal(Color.Gray.ToArgb(), Ajuda.Cor(bandeja).ToArgb());

        var agora = DateTime.UtcNow;
        // PENDENTE and IMPRIMINDO count as pending and CONCLUIDO does not, which gives 2 pending.
        Cadastrar(mac, agora, Job(1, 1, "PENDENTE", "2026-12-10T10:00:00Z"), Job(2, 1, "CONCLUIDO", "2026-12-10T10:01:00Z"),
            Job(3, 2, "IMPRIMINDO", "2026-12-10T10:02:00Z"));
        Ajuda.Atualizar(bandeja);
        Assert.Equal("Sollavik Print — 2 pendente(s), agente v2.3.1 online", icone.Text);
        Assert.Equal(Color.Firebrick.ToArgb(), Ajuda.Cor(bandeja).ToArgb());   // serviço PARADO sob o Mono
        Assert.Empty(Ajuda.Baloes());

        // A heartbeat five minutes old makes the agent offline, and the failure count goes from 0
        // to 1.
        Cadastrar(mac, agora.AddMinutes(-5), Job(1, 1, "PENDENTE", "2026-12-10T10:00:00Z"), Job(4, 2, "FALHA", "2026-12-10T10:03:00Z"));
        Ajuda.Atualizar(bandeja);
        Assert.Equal("Sollavik Print — 1 pendente(s), 1 FALHA(s), AGENTE OFFLINE", icone.Text);
        Assert.Equal(new[] { "Um job de impressão falhou neste terminal. Clique para ver detalhes." }, Ajuda.Baloes());
        // Same data again: failures stay at 1, so no new balloon appears.
        Ajuda.Atualizar(bandeja);
        Assert.Empty(Ajuda.Baloes());
        bandeja.ExitThread();
    }

    [Fact]
    public void JanelaDeStatus()
    {
        string mac;
        var bandeja = Bandeja(out mac);
        var contato = new DateTime(2026, 12, 10, 14, 0, 0, DateTimeKind.Utc);
        Cadastrar(mac, contato, Job(1, 1, "CONCLUIDO", "2026-12-10T10:00:00Z"), Job(2, 2, "FALHA", "2026-12-10T10:01:00Z"),
            Job(3, 1, "PENDENTE", "2026-12-10T10:02:00Z"));
        Ajuda.Atualizar(bandeja);
        Ajuda.Clicar(bandeja, "Abrir status da impressão...");
        var status = Application.OpenForms.OfType<StatusForm>().Single();

        // The last contact is shown in local time, formatted day first.
        Assert.Equal("Terminal: CAIXA 01    MAC: " + mac + "    Servidor: " + Ajuda.Campo<string>(bandeja, "_apiBase") + "\r\n"
            + "Serviço ElriTiaAgent: PARADO    Agente: v2.3.1    Último contato: " + contato.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")
            + "\r\nPendentes: 1    Falhas: 1", Ajuda.Campo<Label>(status, "_lblResumo").Text);
        Assert.Equal(new[] { "Cupom caixa EPSON TM-T20 USB USB001 Sim", "Cozinha Bematech MP-4200 REDE cozinha:9100 Sim",
            "Balcão Elgin i9 USB USB002 Não" }, Linhas(Ajuda.Campo<ListView>(status, "_lvImpressoras")));
        var jobs = Ajuda.Campo<ListView>(status, "_lvJobs");
        // Rows come newest first by dtCriacao (3, 2, 1). Substring(15) drops the start of each
        // row, so only the later columns are compared. The last column is erro for the failed job
        // and processadoPor otherwise.
        Assert.Equal(new[] { "Cupom caixa Venda 3 PENDENTE 1 CAIXA 01", "Cozinha Venda 2 FALHA 1 Impressora offline",
            "Cupom caixa Venda 1 CONCLUIDO 1 CAIXA 01" }, Linhas(jobs).Select(delegate(string l) { return l.Substring(15); }));
        // Colour by status: pending is goldenrod, failure is firebrick, done is sea green.
        Assert.Equal(new[] { Color.Goldenrod, Color.Firebrick, Color.SeaGreen },
            jobs.Items.Cast<ListViewItem>().Select(delegate(ListViewItem i) { return i.ForeColor; }));

        // Closing hides the status window without disposing it, so the test disposes it after
        // exiting the tray.
        status.Close();
        Assert.False(status.Visible);
        Assert.False(status.IsDisposed);
        bandeja.ExitThread();
        status.Dispose();
    }

    private static string[] Linhas(ListView lista)
    {
        return lista.Items.Cast<ListViewItem>().Select(delegate(ListViewItem i)
        {
            // The first subitem is the item's own text, so each row is every column joined by
            // spaces.
            return string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(delegate(ListViewItem.ListViewSubItem s) { return s.Text; }));
        }).ToArray();
    }

    [Fact]
    public void PaginaDeTesteEnfileiraUmJobPorImpressoraAtiva()
    {
        string mac;
        var bandeja = Bandeja(out mac);
        Ajuda.Clicar(bandeja, "Imprimir página de teste");
        // The server's error body is shown verbatim in the balloon, and Baloes(true) waits for
        // that balloon to appear.
        Assert.Equal(new[] { "Falha ao enviar teste: {\"erro\": \"Terminal não cadastrado: MAC " + mac + "\"}" }, Ajuda.Baloes(true));

        Cadastrar(mac, DateTime.UtcNow);
        Ajuda.Clicar(bandeja, "Imprimir página de teste");
        // Only the two active printers get a page; the inactive Balcão does not.
        Assert.Equal(new[] { "2 página(s) de teste enviada(s) para a fila. O serviço imprime em instantes." }, Ajuda.Baloes(true));
        Ajuda.Atualizar(bandeja);
        // The queued test pages show up as pending jobs on the next refresh.
        Assert.Equal("Sollavik Print — 2 pendente(s), agente v2.3.1 online", Ajuda.Icone(bandeja).Text);
        bandeja.ExitThread();
    }
}
