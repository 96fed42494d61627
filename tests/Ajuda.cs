using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Ajuda dos testes: pasta de trabalho da bandeja, laço de mensagens, menu e
// janelas modais, e o servidor ERP substituto de stubs/erp.
static class Ajuda
{
    public const string CONFIG = @"C:\ProgramData\Sollavik ERP\config.json";
    public const string MARCA = @"C:\ProgramData\Sollavik ERP\marca-windows\marca-atual.json";

    /// <summary>
    /// Climbs from the test binaries' folder until a folder containing "stubs" is found. If none
    /// exists, GetDirectoryName eventually yields null and Path.Combine throws.
    /// </summary>
    public static readonly string Raiz = AcharRaiz();
    /// <summary>
    /// Runs once per test process, so files left by an earlier run are deleted before any test
    /// creates its own folder.
    /// </summary>
    private static readonly string Temporarias = Limpar(Path.Combine(Path.GetTempPath(), "sollavik-testes"));

    private static string AcharRaiz()
    {
        var d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs")))
        {
            // BaseDirectory ends with a separator. Without the trim, GetDirectoryName would only
            // drop that separator and the loop would never climb.
            d = Path.GetDirectoryName(d.TrimEnd('/'));
        }
        return d;
    }

    private static string Limpar(string pasta)
    {
        if (Directory.Exists(pasta))
        {
            Directory.Delete(pasta, true);
        }
        return pasta;
    }

    public static string Temporaria()
    {
        // Format "N" gives 32 hex digits with no hyphens, one new folder per call.
        var pasta = Path.Combine(Temporarias, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    // Pasta nova como diretório atual: no Mono os arquivos C:\ProgramData\...
    // da bandeja são nomes de arquivo dessa pasta. A marca é relida (a bandeja
    // a guarda por 60 s) e o registro dos substitutos começa vazio.
    public static string NovaPasta()
    {
        var pasta = Temporaria();
        Directory.SetCurrentDirectory(pasta);
        // MinValue puts the last read far more than 60 s in the past, so the next access reads
        // marca-atual.json again.
        typeof(MarcaTray).GetField("_lidoEm", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
        // Throws if STUBS_LOG is not set, because the path is null.
        File.WriteAllText(Environment.GetEnvironmentVariable("STUBS_LOG"), "");
        return pasta;
    }

    // O que os substitutos de stubs/ registraram (STUBS_LOG, posto pelo Makefile).
    public static string Registro()
    {
        return File.ReadAllText(Environment.GetEnvironmentVariable("STUBS_LOG"));
    }

    public static T Campo<T>(object o, string nome)
    {
        return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static NotifyIcon Icone(TrayContext bandeja)
    {
        return Campo<NotifyIcon>(bandeja, "_icon");
    }

    public static Color Cor(TrayContext bandeja)
    {
        using (var bmp = Icone(bandeja).Icon.ToBitmap())
        {
            return bmp.GetPixel(3, 8);
        }
    }

    public static void Esperar(Func<bool> condicao)
    {
        var fim = DateTime.UtcNow.AddSeconds(20);
        // The condition is checked before the deadline, so a condition that turns true at the last
        // moment still passes.
        while (!condicao())
        {
            Assert.True(DateTime.UtcNow < fim, "tempo esgotado");
            // Pumps the message loop so the tray's UI-thread callbacks can run while this waits.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Clicar(TrayContext bandeja, string item)
    {
        // Single throws unless exactly one item has this text. Separators all have "" as text, so
        // they can never be clicked this way.
        Icone(bandeja).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(delegate(ToolStripItem i) { return i.Text == item; }).PerformClick();
    }

    public static void Botao(Form janela, string texto)
    {
        janela.Controls.OfType<Button>().Single(delegate(Button b) { return b.Text == texto; }).PerformClick();
    }

    // Roda a ação enquanto responde, em ordem, às janelas modais que ela abrir:
    // cada passo age sobre a janela do topo quando ela muda; uma janela a mais,
    // ou parada por 20 s, é cancelada. Devolve quantas janelas foram respondidas.
    public static int Responder(Action acao, params Action<Form>[] passos)
    {
        var feitos = 0;
        Form ultima = null;
        var limite = DateTime.UtcNow.AddSeconds(20);
        // A Windows Forms timer ticks on the UI thread only while messages are pumped, which is
        // during the modal loops that acao runs.
        var timer = new System.Windows.Forms.Timer();
        timer.Interval = 100;
        timer.Tick += delegate
        {
            var topo = Application.OpenForms.Cast<Form>().LastOrDefault(delegate(Form f)
            {
                // The message box form is matched by type name only.
                return f is ConfigForm || f.GetType().Name == "MessageBoxForm";
            });
            // && binds tighter than ||. The tick does nothing when no window is open, or when the
            // same window is still open and its 20 s have not run out.
            if (topo == null || topo == ultima && DateTime.UtcNow < limite)
            {
                return;
            }
            // Cancelled windows are counted too, so the return value is the number of windows
            // seen, not the number of steps used.
            var passo = topo != ultima && feitos < passos.Length ? passos[feitos] : delegate(Form f) { f.DialogResult = DialogResult.Cancel; };
            ultima = topo;
            // Each window gets its own 20 s.
            limite = DateTime.UtcNow.AddSeconds(20);
            feitos++;
            // The step is posted, not called. The tick returns first, and a step that opens
            // another message box does not run that box's loop inside this handler.
            topo.BeginInvoke(new MethodInvoker(delegate { passo(topo); }));
        };
        timer.Start();
        acao();
        timer.Dispose();
        return feitos;
    }

    // Repete a atualização que o timer de 10 s da bandeja faz, até aplicá-la.
    public static void Atualizar(TrayContext bandeja)
    {
        // Atualizar is private, so it is called through reflection.
        bandeja.GetType().GetMethod("Atualizar", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bandeja, null);
        EsperarAtualizacao(bandeja);
    }

    // Espera a atualização em curso (a da partida, ou outra) ser aplicada.
    public static void EsperarAtualizacao(TrayContext bandeja)
    {
        Esperar(delegate { return !Campo<bool>(bandeja, "_busy"); });
    }

    // Textos dos balões que a bandeja mostrou (esperando o primeiro, se pedido); fecha-os.
    public static string[] Baloes(bool esperar = false)
    {
        Func<Form[]> abertos = delegate
        {
            return Application.OpenForms.Cast<Form>().Where(delegate(Form f) { return f.GetType().Name == "BalloonWindow"; }).ToArray();
        };
        if (esperar)
        {
            Esperar(delegate { return abertos().Length > 0; });
        }
        var baloes = abertos();
        foreach (var b in baloes)
        {
            // Closing them means the next call sees only balloons shown after this one.
            b.Close();
        }
        return baloes.Select(delegate(Form f) { return f.Text; }).ToArray();
    }
}

// O servidor ERP substituto (stubs/erp/servidor.py) numa porta livre, com o
// config.json da bandeja apontando para ele.
public class ServidorErp : IDisposable
{
    public readonly string Dados = Path.Combine(Ajuda.Temporaria(), "dados.json");
    private readonly int _porta;
    private readonly Process _processo;

    public ServidorErp()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped so the Python server can
        // bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The data file must exist before the server starts reading it.
        Gravar("{\"terminais\":[]}");
        _processo = Process.Start(new ProcessStartInfo("python3",
            "\"" + Path.Combine(Ajuda.Raiz, "stubs", "erp", "servidor.py") + "\" --porta " + _porta + " \"" + Dados + "\"") { UseShellExecute = false });
        Ajuda.Esperar(delegate
        {
            try
            {
                // Any URL works as a readiness probe. Connection refused and error responses both
                // raise WebException, so both count as not ready.
                new WebClient().DownloadString("http://127.0.0.1:" + _porta + "/api/configuracoes/impressoras/spooler/diagnostico/x");
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        });
    }

    public void Gravar(string json)
    {
        File.WriteAllText(Dados, json);
    }

    // Pasta nova para a bandeja, com o config.json deste servidor.
    public void Configurar()
    {
        Ajuda.NovaPasta();
        File.WriteAllText(Ajuda.CONFIG, "{\"mode\":\"server\",\"apiLocalPort\":" + _porta + "}");
    }

    public void Dispose()
    {
        // The fixture is disposed once, after every test of the class has run.
        _processo.Kill();
    }
}
