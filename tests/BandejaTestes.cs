/*
 * Drives TrayContext directly on the test thread. Each test first calls Ajuda.NovaPasta, so the
 * tray reads its config and brand files from a fresh current folder and the stubs log starts
 * empty. The test then builds a tray, acts through its context menu, and checks the result through
 * private fields, an icon pixel and the stubs log. Modal windows opened by menu actions are
 * answered through Ajuda.Responder, and each test ends the tray with ExitThread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class BandejaTestes
{
    [Fact]
    public void InicioComIconeMenuEServidorInacessivel()
    {
        Ajuda.NovaPasta();
        File.WriteAllText(Ajuda.CONFIG, "{\"mode\":\"terminal\",\"serverIp\":\"127.0.0.9\",\"apiLocalPort\":3999}");
        var bandeja = new TrayContext();
        var icone = Ajuda.Icone(bandeja);
        Assert.True(icone.Visible);
        // The empty strings are the two separators, and Assert.Equal compares the sequences
        // element by element, so the order of the items matters.
        Assert.Equal(new[] { "Abrir status da impressão...", "Imprimir página de teste", "", "Configurações (IP do servidor)...",
            "Abrir log do agente", "Reiniciar serviço de impressão", "", "Sair" },
            icone.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(delegate(ToolStripItem i) { return i.Text; }));
        Ajuda.Esperar(delegate { return icone.Text.Contains("inacessível"); });
        Assert.Equal("Sollavik Print — servidor inacessível (http://127.0.0.9:3999)", icone.Text);
        // Ajuda.Cor samples pixel (3, 8) of the icon bitmap, so this checks the colour drawn for
        // the unreachable state.
        Assert.Equal(Color.Firebrick.ToArgb(), Ajuda.Cor(bandeja).ToArgb());
        bandeja.ExitThread();
    }

    [Fact]
    public void MarcaDaRevendaNosTitulosEPapelDeParede()
    {
        var pasta = Ajuda.NovaPasta();
        var meu = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Application.ExecutablePath)), "images", "Wallpaper.png");
        var daRevenda = Path.Combine(pasta, "revenda.png");
        File.WriteAllText(daRevenda, "png");
        var nome = "Impressão Revenda Exemplo de Nome Muito Longo Mesmo";
        // The name is padded with spaces here, and the titles below expect it without them.
        File.WriteAllText(Ajuda.MARCA, "{\"print\":\"  " + nome + "  \",\"papelDeParede\":\"" + daRevenda + "\"}");
        var desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop");
        // WallPaper starts as the app's own image, found in the images folder next to the
        // executable's folder, so building the tray is expected to log exactly one
        // SPI_SETDESKWALLPAPER call with the brand image path.
        desktop.SetValue("WallPaper", meu);

        var bandeja = new TrayContext();
        Assert.Equal("SPI_SETDESKWALLPAPER " + daRevenda + "\n", Ajuda.Registro());
        Ajuda.Clicar(bandeja, "Abrir status da impressão...");
        var status = Application.OpenForms.OfType<StatusForm>().Single();
        // The 51-character name is cut to its first 46 characters before the title suffix is
        // added; here the cut ends on the space before Mesmo.
        Assert.Equal(nome.Substring(0, 46) + " — Gerenciador de Impressão", status.Text);
        // Waits for the startup refresh to be applied before reading the tooltip, which starts
        // with the same cut name.
        Ajuda.EsperarAtualizacao(bandeja);
        Assert.StartsWith(nome.Substring(0, 46) + " — ", Ajuda.Icone(bandeja).Text);
        bandeja.ExitThread();
        status.Dispose();

        // revenda sem papel de parede próprio: o do app é removido, outro do usuário fica
        Ajuda.NovaPasta();
        File.WriteAllText(Ajuda.MARCA, "{\"print\":\"Revenda\"}");
        desktop.SetValue("WallPaper", daRevenda);
        // Across these two calls the log must end with a single empty-path entry, so only one of
        // the two WallPaper values leads to a change.
        MarcaTray.ConferirPapelDeParede();
        desktop.SetValue("WallPaper", meu);
        MarcaTray.ConferirPapelDeParede();
        Assert.Equal("SPI_SETDESKWALLPAPER \n", Ajuda.Registro());
    }

    [Fact]
    public void SairRemoveOIconeEEncerra()
    {
        Ajuda.NovaPasta();
        var bandeja = new TrayContext();
        var timer = new Timer();
        timer.Interval = 200;
        // The Forms timer ticks inside the loop started by Application.Run and stops itself, so
        // Sair is clicked once; the next line is only reached if that click ends the loop.
        timer.Tick += delegate { timer.Stop(); Ajuda.Clicar(bandeja, "Sair"); };
        timer.Start();
        Application.Run(bandeja);
        Assert.False(Ajuda.Icone(bandeja).Visible);
    }

    [Fact]
    public void ConfiguracoesRecusamIpVazioEPortaInvalidaEGravamOEndereco()
    {
        Ajuda.NovaPasta();
        // The extra banco key lets the final assertion check that saving keeps keys it does not
        // edit, in their order.
        var config = "{\"mode\":\"terminal\",\"serverIp\":\"127.0.0.9\",\"apiLocalPort\":3999,\"banco\":\"erp\"}";
        File.WriteAllText(Ajuda.CONFIG, config);
        var bandeja = new TrayContext();
        string aposRecusas = null;
        Action<Form> ok = delegate(Form f) { f.DialogResult = DialogResult.OK; };
        // Six windows, in order: the form with a blank IP, the message it raises, the form again
        // with a padded IP and port 70000 (above 65535), its message, the form a third time, and a
        // last window answered No. The form counts as a new step each time it returns to the top
        // after a message closes.
        Assert.Equal(6, Ajuda.Responder(delegate { Ajuda.Clicar(bandeja, "Configurações (IP do servidor)..."); },
            delegate(Form f) { Ajuda.Campo<TextBox>(f, "_txtIp").Text = " "; Ajuda.Botao(f, "Salvar"); }, ok,
            delegate(Form f) { Ajuda.Campo<TextBox>(f, "_txtIp").Text = " 127.0.0.8 "; Ajuda.Campo<TextBox>(f, "_txtPorta").Text = "70000"; Ajuda.Botao(f, "Salvar"); }, ok,
            delegate(Form f)
            {
                // Read while the form is still open after both refusals, so the file must still
                // equal the original.
                aposRecusas = File.ReadAllText(Ajuda.CONFIG);
                Ajuda.Campo<TextBox>(f, "_txtPorta").Text = "4000";
                Ajuda.Botao(f, "Salvar");
            },
            delegate(Form f) { f.DialogResult = DialogResult.No; }));
        Assert.Equal(config, aposRecusas);
        // The IP is saved trimmed, the port is 4000, and banco is kept.
        Assert.Equal("{\"mode\":\"terminal\",\"serverIp\":\"127.0.0.8\",\"apiLocalPort\":4000,\"banco\":\"erp\"}", File.ReadAllText(Ajuda.CONFIG));
        Ajuda.Atualizar(bandeja);
        Assert.Equal("Sollavik Print — servidor inacessível (http://127.0.0.8:4000)", Ajuda.Icone(bandeja).Text);
        // After the last window is answered No, nothing reaches the stubs.
        Assert.Equal("", Ajuda.Registro());
        bandeja.ExitThread();
    }

    [Fact]
    public void AbreOLogMaisNovoDoAgente()
    {
        Ajuda.NovaPasta();
        var bandeja = new TrayContext();
        // With no logs folder yet, the action shows exactly one window, answered OK, and launches
        // nothing.
        Assert.Equal(1, Ajuda.Responder(delegate { Ajuda.Clicar(bandeja, "Abrir log do agente"); },
            delegate(Form f) { f.DialogResult = DialogResult.OK; }));
        var logs = @"C:\ProgramData\Sollavik\logs";
        Directory.CreateDirectory(logs);
        // The newest date in a name is 2026-12-11, but that file ends in .txt, so the 2026-12-10
        // log is expected. Because the 12-08 file is written last, creation order cannot decide
        // the result.
        foreach (var nome in new[] { "print-agent-2026-12-09.log", "print-agent-2026-12-10.log", "print-agent-2026-12-08.log", "print-agent-2026-12-11.txt" })
        {
            File.WriteAllText(Path.Combine(logs, nome), nome);
        }
        Assert.Equal("", Ajuda.Registro());
        // This time no modal window opens. The notepad launch may be logged after Responder
        // returns, hence the wait.
        Assert.Equal(0, Ajuda.Responder(delegate { Ajuda.Clicar(bandeja, "Abrir log do agente"); }));
        Ajuda.Esperar(delegate { return Ajuda.Registro() != ""; });
        Assert.Equal("notepad.exe " + Path.Combine(logs, "print-agent-2026-12-10.log") + "\n", Ajuda.Registro());
        bandeja.ExitThread();
    }

    [Fact]
    public void ReiniciaOServicoPeloCmd()
    {
        Ajuda.NovaPasta();
        var bandeja = new TrayContext();
        Assert.Equal(0, Ajuda.Responder(delegate { Ajuda.Clicar(bandeja, "Reiniciar serviço de impressão"); }));
        // Waits for start because stop is logged first; the exact log then confirms stop runs
        // before start.
        Ajuda.Esperar(delegate { return Ajuda.Registro().Contains("start"); });
        Assert.Equal("net stop ElriTiaAgent\nnet start ElriTiaAgent\n", Ajuda.Registro());
        bandeja.ExitThread();
    }
}
