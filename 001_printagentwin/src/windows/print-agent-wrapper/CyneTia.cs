/*
 * A Windows tray program that polls an HTTP API every ten seconds for this machine's print spooler
 * diagnosis and shows the result as a colored tray icon, a tooltip and balloon tips. The machine
 * is identified by a MAC address chosen once at start. Main holds a named mutex so that a second
 * copy exits at once, then runs TrayContext on the UI thread. TrayContext does its network calls
 * on pool threads and hands the results back through a hidden control. ConfigForm rewrites the
 * server IP and port in the JSON config, after which TrayContext re-resolves the API address.
 * MarcaTray reads a branding file at most once a minute and supplies the display name and the
 * wallpaper rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// Branding state read from a JSON file. Every public member calls Carregar first, so the values
/// are at most about a minute stale.
/// </summary>
static class MarcaTray
{
    private const string ARQUIVO = @"C:\ProgramData\Sollavik ERP\marca-windows\marca-atual.json";
    /// <summary>
    /// Longer names are cut, not rejected. For example, a 50-character name keeps only its first 46
    /// characters.
    /// </summary>
    private const int NOME_MAX = 46;

    /// <summary>
    /// Null means the file gave no usable name. Revenda is true exactly when this is non-null.
    /// </summary>
    private static string _print;
    private static string _papelDeParede;   // caminho do papel de parede personalizado; null se não há/padrão
    /// <summary>
    /// UTC time of the last read attempt. MinValue makes the first call read the file.
    /// </summary>
    private static DateTime _lidoEm = DateTime.MinValue;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint acao, uint parametro, string valor, uint opcoes);

    private const uint SPI_SETDESKWALLPAPER = 20;
    private const uint SPIF_UPDATEINIFILE = 1;
    private const uint SPIF_SENDWININICHANGE = 2;

    /// <summary>
    /// The timestamp is set before the read, so a missing or malformed file is also retried only
    /// after a full minute. Both fields are assigned after the try. Any failure therefore clears
    /// them to null instead of keeping older values.
    /// </summary>
    private static void Carregar()
    {
        if ((DateTime.UtcNow - _lidoEm).TotalSeconds < 60)
        {
            return;
        }

        _lidoEm = DateTime.UtcNow;
        string nome = null;
        string papel = null;
        try
        {
            if (File.Exists(ARQUIVO))
            {
                var doc = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ARQUIVO, Encoding.UTF8))
                          as Dictionary<string, object>;
                object v;
                // Only a non-blank string counts. For example, "  Loja  " becomes "Loja", while "
                // " or a number leaves the name null.
                if (doc != null && doc.TryGetValue("print", out v) && v is string && ((string)v).Trim().Length > 0)
                {
                    nome = ((string)v).Trim();
                    if (nome.Length > NOME_MAX)
                    {
                        nome = nome.Substring(0, NOME_MAX);
                    }
                }

                // Any string is taken, including an empty one. ConferirPapelDeParede treats an
                // empty value or a path that does not exist as no custom wallpaper.
                if (doc != null && doc.TryGetValue("papelDeParede", out v) && v is string)
                {
                    papel = (string)v;
                }
            }
        }
        catch
        {
        }

        _print = nome;
        _papelDeParede = papel;
    }

    /// <summary>
    /// A file that has only a wallpaper entry and no name still counts as not branded.
    /// </summary>
    public static bool Revenda
    {
        get
        {
            Carregar();
            return _print != null;
        }
    }

    public static string Print
    {
        get
        {
            Carregar();
            return _print ?? "Sollavik Print";
        }
    }

    // Se o papel de parede atual do usuário é o images\Wallpaper.png sob o
    // diretório do app, reaplica via API o papel de parede personalizado da
    // revenda; sem personalizado, remove o papel de parede.
    public static void ConferirPapelDeParede()
    {
        // Every failure is swallowed, because this runs from a timer with no caller to report to.
        try
        {
            // Reading Revenda also runs Carregar, which fills _papelDeParede. That is why this
            // check must come before the wallpaper field is used below.
            if (!Revenda)
            {
                return;
            }

            string atual;
            // The current wallpaper path is read from the user's registry. A missing key or an
            // empty value leaves nothing to compare, so the method stops.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
            {
                atual = k == null ? null : k.GetValue("WallPaper") as string;
            }

            if (string.IsNullOrEmpty(atual))
            {
                return;
            }

            // This takes the parent of the executable's folder. For example, an executable at
            // C:\App\bin\app.exe gives C:\App, and the compared image is
            // C:\App\images\Wallpaper.png.
            string raiz = Path.GetDirectoryName(Path.GetDirectoryName(Application.ExecutablePath));
            string meuWallpaper = Path.Combine(raiz, "images", "Wallpaper.png");
            // Both paths are normalized with GetFullPath and compared without case, so different
            // spellings of the same file still match.
            if (!string.Equals(Path.GetFullPath(atual), Path.GetFullPath(meuWallpaper),
                               StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            string destino = string.IsNullOrEmpty(_papelDeParede) || !File.Exists(_papelDeParede)
                ? ""
                : _papelDeParede;
            // UPDATEINIFILE keeps the change in the user profile, and SENDWININICHANGE tells
            // running windows about it. The return value is not checked.
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, destino,
                                 SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
        }
        catch
        {
        }
    }
}

static class Program
{
    [STAThread]
    static void Main()
    {
        bool createdNew;
        // The using block keeps the mutex alive for the whole of Application.Run. If the name
        // already exists, createdNew is false and this process ends without showing an icon.
        using (Mutex m = new Mutex(true, "CyneTia_SingleInstance", out createdNew))
        {
            if (!createdNew)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With this off, WebClient POST bodies go out at once instead of waiting for a
            // 100-Continue reply.
            ServicePointManager.Expect100Continue = false;
            Application.Run(new TrayContext());
        }
    }
}

/// <summary>
/// Owns the tray icon and the timers, and does all polling and the menu actions. Every UI change
/// happens on the thread that built this object.
/// </summary>
class TrayContext : ApplicationContext
{
    private const string SERVICE_NAME = "ElriTiaAgent";
    private const string CONFIG_PATH = @"C:\ProgramData\Sollavik ERP\config.json";
    private const string LOG_DIR = @"C:\ProgramData\Sollavik\logs";

    private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    /// <summary>
    /// A hidden control used only as the target of BeginInvoke from pool threads.
    /// </summary>
    private readonly Control _sync = new Control();
    private readonly NotifyIcon _icon;
    private readonly System.Windows.Forms.Timer _timer;
    private string _apiBase = "";
    private string _mac = "";
    /// <summary>
    /// Set on the UI thread when a poll starts. It is cleared on the UI thread after the result is
    /// applied, or on the pool thread if the callback cannot be posted.
    /// </summary>
    private volatile bool _busy;
    /// <summary>
    /// -1 means there is no baseline yet, so the first successful reading never raises a failure
    /// balloon.
    /// </summary>
    private int _ultimasFalhas = -1;
    /// <summary>
    /// The last diagnosis, which can be null. It fills the status window as soon as the window
    /// opens.
    /// </summary>
    private Dictionary<string, object> _ultimoDiag;
    private StatusForm _statusForm;

    public TrayContext()
    {
        // Force handle creation on this (UI) thread.
        IntPtr h = _sync.Handle;

        // Both values are resolved once here. Only AbrirConfiguracoes refreshes _apiBase later,
        // and the MAC is never re-resolved.
        _apiBase = ResolveApiBase();
        _mac = ResolveMacAddress();

        _icon = new NotifyIcon();
        _icon.Visible = true;
        _icon.Text = MarcaTray.Print + " — iniciando...";
        SetIconColor(Color.Gray);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir status da impressão...", null, delegate { ShowStatus(); });
        menu.Items.Add("Imprimir página de teste", null, delegate { EnviarTeste(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Configurações (IP do servidor)...", null, delegate { AbrirConfiguracoes(); });
        menu.Items.Add("Abrir log do agente", null, delegate { AbrirLog(); });
        menu.Items.Add("Reiniciar serviço de impressão", null, delegate { ReiniciarServico(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, delegate { ExitThread(); });
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += delegate { ShowStatus(); };

        _timer = new System.Windows.Forms.Timer();
        // Ten-second polling. Ticks run on the UI thread, and Atualizar moves the HTTP call off
        // it.
        _timer.Interval = 10000;
        _timer.Tick += delegate { Atualizar(); };
        _timer.Start();

        // Poll right away so the icon does not stay gray for the first ten seconds.
        Atualizar();

        MarcaTray.ConferirPapelDeParede();

        var timerPapel = new System.Windows.Forms.Timer();
        // 600000 ms is ten minutes between wallpaper checks.
        timerPapel.Interval = 600000;
        timerPapel.Tick += delegate { MarcaTray.ConferirPapelDeParede(); };
        timerPapel.Start();
    }

    protected override void ExitThreadCore()
    {
        // The icon is hidden before it is disposed so that it leaves the notification area at
        // once.
        _icon.Visible = false;
        _icon.Dispose();
        _sync.Dispose();
        base.ExitThreadCore();
    }

    // ------------------------------------------------------------------ config

    private string ResolveApiBase()
    {
        // Defaults used when the file is missing, unreadable or not a JSON object.
        string host = "127.0.0.1";
        int porta = 3333;
        try
        {
            if (File.Exists(CONFIG_PATH))
            {
                var doc = _json.DeserializeObject(File.ReadAllText(CONFIG_PATH)) as Dictionary<string, object>;
                if (doc != null)
                {
                    string mode = GetStr(doc, "mode");
                    string serverIp = GetStr(doc, "serverIp");
                    object portObj;
                    if (doc.TryGetValue("apiLocalPort", out portObj) && portObj != null)
                    {
                        // When parsing fails, TryParse sets porta to 0, and the next line restores
                        // 3333. The same happens for negative values.
                        int.TryParse(portObj.ToString(), out porta);
                    }
                    if (porta <= 0) porta = 3333;
                    if (mode == "server" || string.IsNullOrEmpty(serverIp) || serverIp == "localhost")
                    {
                        host = "127.0.0.1";
                    }
                    else
                    {
                        host = serverIp;
                    }
                }
            }
        }
        catch
        {
        }
        return "http://" + host + ":" + porta;
    }

    private string ResolveMacAddress()
    {
        // Prefere adaptador físico com IPv4 e MAC não aleatório (bit
        // localmente-administrado), evitando NICs virtuais.
        string[] ruido = new string[] { "loopback", "virtual", "vmware", "vethernet", "hyper-v", "tap",
            "hamachi", "vpn", "tunnel", "pseudo", "6to4", "teredo", "isatap", "bluetooth", "npcap",
            "wan miniport" };
        // This stays empty if no adapter qualifies. The diagnosis URL then ends with an empty MAC
        // segment.
        string melhor = "";
        int melhorPontuacao = int.MinValue;
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            PhysicalAddress pa = ni.GetPhysicalAddress();
            if (pa == null)
            {
                continue;
            }
            byte[] bytes = pa.GetAddressBytes();
            if (bytes.Length != 6)
            {
                continue;
            }
            bool tudoZero = true;
            foreach (byte b in bytes)
            {
                if (b != 0)
                {
                    tudoZero = false;
                    break;
                }
            }
            if (tudoZero)
            {
                continue;
            }
            bool temIpv4 = false;
            foreach (UnicastIPAddressInformation uni in ni.GetIPProperties().UnicastAddresses)
            {
                if (uni.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    temIpv4 = true;
                    break;
                }
            }
            if (!temIpv4)
            {
                continue;
            }
            int pontuacao = 0;
            string descricao = (ni.Name + " " + ni.Description).ToLowerInvariant();
            // After the first noise word matches, the loop stops. Several matches still cost only
            // 100 points.
            foreach (string n in ruido)
            {
                if (descricao.Contains(n))
                {
                    pontuacao -= 100;
                    break;
                }
            }
            // Bit 0x02 of the first byte is the locally administered bit. For example, a first
            // byte of 0x02 or 0x06 sets it.
            if ((bytes[0] & 0x02) != 0)
            {
                pontuacao -= 50; // MAC aleatório/privacidade
            }
            if (descricao.Contains("ethernet"))
            {
                pontuacao += 20;
            }
            if (descricao.Contains("wi-fi") || descricao.Contains("wifi") || descricao.Contains("wireless")
                || descricao.Contains("wlan"))
            {
                pontuacao += 15;
            }
            // The comparison is strict, so on a tie the adapter enumerated first is kept. For
            // example, a plain Ethernet adapter scores 20, a "Hyper-V Virtual Ethernet" adapter
            // scores -80, and Wi-Fi with a randomized MAC scores -35.
            if (pontuacao > melhorPontuacao)
            {
                melhorPontuacao = pontuacao;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (i > 0) sb.Append(':');
                    // Lowercase hex pairs joined by colons, for example "aa:bb:cc:dd:ee:ff", which
                    // is the form sent in URLs.
                    sb.Append(bytes[i].ToString("x2"));
                }
                melhor = sb.ToString();
            }
        }
        return melhor;
    }

    // --------------------------------------------------------------- refresh

    private void Atualizar()
    {
        // A tick that arrives while a request is still running is dropped rather than queued, so
        // polls never overlap.
        if (_busy)
        {
            return;
        }
        _busy = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> diag = null;
            string erroConexao = null;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    // The MAC is escaped as one path segment of the diagnosis endpoint.
                    string url = _apiBase + "/api/configuracoes/impressoras/spooler/diagnostico/" + Uri.EscapeDataString(_mac);
                    string json = wc.DownloadString(url);
                    diag = _json.DeserializeObject(json) as Dictionary<string, object>;
                }
            }
            catch (Exception ex)
            {
                // Any failure here is shown as an unreachable server. This covers timeouts, HTTP
                // errors and JSON that does not parse. Valid JSON that is not an object gives a
                // null diag instead.
                erroConexao = ex.Message;
            }

            try
            {
                // The result is applied on the UI thread because NotifyIcon and the status form
                // belong to that thread. _busy is cleared only after the state is shown.
                _sync.BeginInvoke(new MethodInvoker(delegate
                {
                    AplicarEstado(diag, erroConexao);
                    _busy = false;
                }));
            }
            catch
            {
                // Posting fails when the control's handle is gone, for example during exit. The
                // flag is cleared here so polling is not blocked for good.
                _busy = false;
            }
        });
    }

    private void AplicarEstado(Dictionary<string, object> diag, string erroConexao)
    {
        // This is stored even when the poll failed, so the status window then gets no stale data.
        _ultimoDiag = diag;

        // The order of checks sets the color: connection error red, unregistered gray, failures
        // red, agent offline or service stopped red, pending jobs yellow, otherwise green.
        if (erroConexao != null)
        {
            SetIconColor(Color.Firebrick);
            SetText(MarcaTray.Print + " — servidor inacessível (" + _apiBase + ")");
            return;
        }

        if (diag == null || !diag.ContainsKey("equipamento") || diag["equipamento"] == null)
        {
            SetIconColor(Color.Gray);
            SetText(MarcaTray.Print + " — terminal não cadastrado no ERP (MAC " + _mac + ")");
            return;
        }

        int pendentes = GetInt(diag, "pendentes");
        int falhas = GetInt(diag, "falhas");

        bool agenteOnline = false;
        Dictionary<string, object> agenteObj = diag.ContainsKey("agente") ? diag["agente"] as Dictionary<string, object> : null;
        string version = "";
        if (agenteObj != null)
        {
            version = GetStr(agenteObj, "version");
            string hbStr = GetStr(agenteObj, "ultimoHeartbeat");
            DateTime hb;
            // A timestamp without a zone is taken as UTC. For example, a heartbeat two minutes old
            // counts as online, and four minutes old does not. Text that cannot be parsed counts
            // as offline.
            if (DateTime.TryParse(hbStr, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out hb))
            {
                agenteOnline = (DateTime.UtcNow - hb).TotalMinutes < 3;
            }
        }

        if (falhas > 0)
        {
            SetIconColor(Color.Firebrick);
        }
        else if (!agenteOnline || !ServicoRodando())
        {
            SetIconColor(Color.Firebrick);
        }
        else if (pendentes > 0)
        {
            SetIconColor(Color.Goldenrod);
        }
        else
        {
            SetIconColor(Color.SeaGreen);
        }

        var partes = new List<string>();
        partes.Add(pendentes + " pendente(s)");
        if (falhas > 0) partes.Add(falhas + " FALHA(s)");
        partes.Add(agenteOnline ? ("agente v" + version + " online") : "AGENTE OFFLINE");
        SetText(MarcaTray.Print + " — " + string.Join(", ", partes.ToArray()));

        // The balloon appears only when the count rises between two successful readings, for
        // example from 1 to 2. The error paths return before this point, so the baseline survives
        // an outage.
        if (_ultimasFalhas >= 0 && falhas > _ultimasFalhas)
        {
            _icon.ShowBalloonTip(5000, MarcaTray.Print + " — falha de impressão",
                "Um job de impressão falhou neste terminal. Clique para ver detalhes.",
                ToolTipIcon.Error);
        }
        _ultimasFalhas = falhas;

        if (_statusForm != null && !_statusForm.IsDisposed)
        {
            _statusForm.AtualizarDados(diag, ServicoRodando());
        }
    }

    private bool ServicoRodando()
    {
        // Any failure, such as a service that is not installed or access denied, is reported as
        // not running.
        try
        {
            using (ServiceController sc = new ServiceController(SERVICE_NAME))
            {
                return sc.Status == ServiceControllerStatus.Running;
            }
        }
        catch
        {
            return false;
        }
    }

    // ----------------------------------------------------------------- ações

    private void ShowStatus()
    {
        // The window is reused unless the user closed it, in which case a new one is built.
        if (_statusForm == null || _statusForm.IsDisposed)
        {
            _statusForm = new StatusForm(_mac, _apiBase, delegate { EnviarTeste(); });
        }
        _statusForm.Show();
        _statusForm.Activate();
        // The last reading is pushed at once so the window is not empty until the next tick.
        if (_ultimoDiag != null)
        {
            _statusForm.AtualizarDados(_ultimoDiag, ServicoRodando());
        }
    }

    private void EnviarTeste()
    {
        // This does not check _busy, so a test can run alongside a poll.
        ThreadPool.QueueUserWorkItem(delegate
        {
            string msg;
            ToolTipIcon icone;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string url = _apiBase + "/api/configuracoes/impressoras/spooler/teste/" + Uri.EscapeDataString(_mac);
                    string resposta = wc.UploadString(url, "POST", "{}");
                    Dictionary<string, object> dados = _json.DeserializeObject(resposta) as Dictionary<string, object>;
                    int enfileirados = GetInt(dados, "enfileirados");
                    msg = enfileirados + " página(s) de teste enviada(s) para a fila. O serviço imprime em instantes.";
                    icone = ToolTipIcon.Info;
                }
            }
            catch (WebException wex)
            {
                // On an HTTP error status the server's response body is shown when it can be read.
                // Otherwise the exception message is used.
                string corpo = wex.Message;
                try
                {
                    if (wex.Response != null)
                    {
                        using (StreamReader sr = new StreamReader(wex.Response.GetResponseStream()))
                        {
                            corpo = sr.ReadToEnd();
                        }
                    }
                }
                catch
                {
                }
                msg = "Falha ao enviar teste: " + corpo;
                icone = ToolTipIcon.Error;
            }
            catch (Exception ex)
            {
                msg = "Falha ao enviar teste: " + ex.Message;
                icone = ToolTipIcon.Error;
            }

            // The balloon is posted to the UI thread, which owns the tray icon.
            _sync.BeginInvoke(new MethodInvoker(delegate { _icon.ShowBalloonTip(5000, MarcaTray.Print + " — teste de impressão", msg, icone); }));
        });
    }

    private void AbrirConfiguracoes()
    {
        using (ConfigForm form = new ConfigForm(CONFIG_PATH))
        {
            if (form.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // The address is re-resolved before Atualizar so that the next poll uses it. If a poll
            // is already in flight, this call is skipped and the next tick picks the new address
            // up.
            _apiBase = ResolveApiBase();
            SetText(MarcaTray.Print + " — configuração salva, atualizando...");
            Atualizar();

            DialogResult r = MessageBox.Show(
                "Configuração salva!\r\n\r\nO serviço de impressão precisa ser reiniciado para usar o novo endereço. Reiniciar agora?",
                MarcaTray.Print, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r == DialogResult.Yes)
            {
                ReiniciarServico();
            }
        }
    }

    private void AbrirLog()
    {
        try
        {
            string ultimo = null;
            if (Directory.Exists(LOG_DIR))
            {
                string[] arquivos = Directory.GetFiles(LOG_DIR, "print-agent-*.log");
                // The log opened is the file whose name sorts last in this order.
                Array.Sort(arquivos);
                if (arquivos.Length > 0) ultimo = arquivos[arquivos.Length - 1];
            }
            if (ultimo == null)
            {
                MessageBox.Show("Nenhum log encontrado em " + LOG_DIR, MarcaTray.Print, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The path is quoted so that folders with spaces open correctly.
            Process.Start("notepad.exe", "\"" + ultimo + "\"");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao abrir log: " + ex.Message, MarcaTray.Print, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ReiniciarServico()
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "cmd.exe";
            // With "&", the start runs after the stop whether or not the stop succeeded.
            psi.Arguments = "/c net stop " + SERVICE_NAME + " & net start " + SERVICE_NAME;
            psi.Verb = "runas"; // UAC: serviço roda como LocalSystem
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // The runas verb works only through the shell, so UseShellExecute must be true.
            // Declining the UAC prompt makes Process.Start throw, which the catch below reports.
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível reiniciar o serviço: " + ex.Message, MarcaTray.Print,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ----------------------------------------------------------------- ícone

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Draws a 16×16 icon: a circle inset by one pixel, with a white "P" centered by its measured
    /// size. The half-pixel offset nudges the letter toward the center of the circle.
    /// </summary>
    private void SetIconColor(Color cor)
    {
        using (Bitmap bmp = new Bitmap(16, 16))
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (SolidBrush brush = new SolidBrush(cor))
                {
                    g.FillEllipse(brush, 1, 1, 14, 14);
                }
                using (Font f = new Font("Segoe UI", 7.5f, FontStyle.Bold))
                using (SolidBrush white = new SolidBrush(Color.White))
                {
                    SizeF sz = g.MeasureString("P", f);
                    g.DrawString("P", f, white, (16 - sz.Width) / 2f + 0.5f, (16 - sz.Height) / 2f + 0.5f);
                }
            }

            // GetHicon creates an unmanaged handle. The tray keeps the clone, while the raw handle
            // is released in finally and the previous icon is disposed after the swap.
            IntPtr hIcon = bmp.GetHicon();
            try
            {
                Icon novo = (Icon)Icon.FromHandle(hIcon).Clone();
                Icon antigo = _icon.Icon;
                _icon.Icon = novo;
                if (antigo != null) antigo.Dispose();
            }
            finally
            {
                DestroyIcon(hIcon);
            }
        }
    }

    private void SetText(string texto)
    {
        // NotifyIcon.Text rejects text longer than 63 characters. For example, a 70-character line
        // becomes its first 60 characters plus "...", which makes exactly 63.
        if (texto.Length > 63)
        {
            texto = texto.Substring(0, 60) + "...";
        }
        _icon.Text = texto;
    }

    internal static string GetStr(Dictionary<string, object> d, string k)
    {
        object o;
        // Returns an empty string for a null dictionary, a missing key or a null value.
        if (d != null && d.TryGetValue(k, out o) && o != null) return o.ToString();
        return "";
    }

    internal static int GetInt(Dictionary<string, object> d, string k)
    {
        object o;
        int n;
        // Parses the value's text form. A JSON 3 gives 3, while 2.5 or text gives 0, as does a
        // missing key.
        if (d != null && d.TryGetValue(k, out o) && o != null && int.TryParse(o.ToString(), out n)) return n;
        return 0;
    }
}

/// <summary>
/// Edits only serverIp and apiLocalPort. Every other key read from the config is written back
/// unchanged.
/// </summary>
class ConfigForm : Form
{
    private readonly string _configPath;
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    private Dictionary<string, object> _config;
    private readonly TextBox _txtIp = new TextBox();
    private readonly TextBox _txtPorta = new TextBox();
    private readonly Label _lblModo = new Label();

    public ConfigForm(string configPath)
    {
        _configPath = configPath;

        Text = MarcaTray.Print + " — Configurações";
        Width = 420;
        Height = 260;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);

        _config = LerConfig();
        string mode = TrayContext.GetStr(_config, "mode");
        string serverIp = TrayContext.GetStr(_config, "serverIp");
        // Shown as text. The default of 3333 matches the fallback in ResolveApiBase.
        string porta = TrayContext.GetStr(_config, "apiLocalPort");
        if (porta == "") porta = "3333";

        _lblModo.SetBounds(16, 14, 380, 34);
        // The mode decides which hint appears. A branded install leaves out the default brand
        // word.
        _lblModo.Text = mode == "server"
            ? "Esta máquina é o SERVIDOR. O campo abaixo é o IP que os TERMINAIS usam para encontrá-la."
            : "Esta máquina é um TERMINAL. Informe o IP do servidor" + (MarcaTray.Revenda ? "" : " Sollavik") + " na rede local.";

        Label lblIp = new Label(); lblIp.SetBounds(16, 58, 200, 18); lblIp.Text = "IP do servidor:";
        _txtIp.SetBounds(16, 78, 250, 24); _txtIp.Text = serverIp;

        Label lblPorta = new Label(); lblPorta.SetBounds(286, 58, 100, 18); lblPorta.Text = "Porta:";
        _txtPorta.SetBounds(286, 78, 100, 24); _txtPorta.Text = porta;

        Label dica = new Label();
        dica.SetBounds(16, 112, 380, 34);
        dica.ForeColor = Color.DimGray;
        dica.Text = "A alteração vale para o ERP e para o serviço de impressão desta máquina. Pode ser solicitada permissão de administrador.";

        Button ok = new Button(); ok.Text = "Salvar"; ok.SetBounds(206, 165, 88, 30);
        // The save button has no DialogResult of its own. The dialog closes with OK only after
        // Salvar has written the file, so invalid input keeps it open.
        ok.Click += delegate { Salvar(); };
        Button cancelar = new Button(); cancelar.Text = "Cancelar"; cancelar.SetBounds(300, 165, 88, 30);
        cancelar.DialogResult = DialogResult.Cancel;

        Controls.Add(_lblModo);
        Controls.Add(lblIp); Controls.Add(_txtIp);
        Controls.Add(lblPorta); Controls.Add(_txtPorta);
        Controls.Add(dica);
        Controls.Add(ok); Controls.Add(cancelar);
        AcceptButton = ok;
        CancelButton = cancelar;
    }

    private Dictionary<string, object> LerConfig()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var doc = _json.DeserializeObject(File.ReadAllText(_configPath)) as Dictionary<string, object>;
                if (doc != null) return doc;
            }
        }
        catch
        {
        }
        // On any failure this is an empty dictionary. A save then writes a file holding only the
        // two edited keys.
        return new Dictionary<string, object>();
    }

    private void Salvar()
    {
        string ip = _txtIp.Text.Trim();
        if (ip.Length == 0)
        {
            MessageBox.Show("Informe o IP do servidor.", MarcaTray.Print, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        int porta;
        // Only ports 1 through 65535 are accepted. For example, "0", "70000" and "abc" are all
        // rejected.
        if (!int.TryParse(_txtPorta.Text.Trim(), out porta) || porta < 1 || porta > 65535)
        {
            MessageBox.Show("Porta inválida.", MarcaTray.Print, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _config["serverIp"] = ip;
        // The port is stored as an int, so it is serialized as a JSON number.
        _config["apiLocalPort"] = porta;

        string conteudo = _json.Serialize(_config);
        if (!GravarComElevacaoSePreciso(_configPath, conteudo))
        {
            MessageBox.Show("Não foi possível gravar o config.json. Execute como administrador.", MarcaTray.Print,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    // Tenta gravar direto; se não tiver permissão, pede UAC e reexecuta um
    // cmd.exe elevado só com o comando de cópia.
    private static bool GravarComElevacaoSePreciso(string destino, string conteudo)
    {
        // A direct write is tried first. Only access and IO errors lead to the elevated copy
        // below.
        try
        {
            File.WriteAllText(destino, conteudo);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }

        try
        {
            // A fixed temp name, overwritten on each save.
            string temp = Path.Combine(Path.GetTempPath(), "sollavik-config-novo.json");
            File.WriteAllText(temp, conteudo);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "cmd.exe";
            psi.Arguments = "/c copy /Y \"" + temp + "\" \"" + destino + "\"";
            psi.Verb = "runas";
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = true;
            Process p = Process.Start(psi);
            if (p == null) return false;
            // Waits at most 20 seconds. Success needs the copy to have exited with code 0 and the
            // target file to exist. Declining UAC throws earlier and returns false.
            p.WaitForExit(20000);
            return p.HasExited && p.ExitCode == 0 && File.Exists(destino);
        }
        catch
        {
            return false;
        }
    }
}
