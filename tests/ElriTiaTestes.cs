/*
 * Runs ElriTia.exe in a separate mono process against a spool folder passed through WINSPOOL_DIR.
 * Each printer is a subfolder, optionally holding a datatypes file, and each job lands in it as
 * job-N.prn. The tests check the exit code, the stdout and stderr of the last run, and the bytes
 * written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// ElriTia.exe rodado como o usuário o roda, contra o spooler substituto.
public class ElriTiaTestes
{
    /// <summary>
    /// One spool folder per test instance. xUnit creates a new instance for each test, so printers
    /// and job numbering do not carry over between tests.
    /// </summary>
    private readonly string _spool = Ajuda.Temporaria();
    private string _saida, _erros;

    private string Impressora(string nome, string tipos)
    {
        var pasta = Path.Combine(_spool, nome);
        Directory.CreateDirectory(pasta);
        // A null tipos writes no datatypes file, which ends in RAW. An empty string writes an
        // empty file, which leaves no usable type.
        if (tipos != null)
        {
            File.WriteAllText(Path.Combine(pasta, "datatypes"), tipos);
        }
        return pasta;
    }

    private int Imprimir(params string[] args)
    {
        // Each argument is wrapped in quotes, so a name with spaces such as EPSON TM-T20 reaches
        // the program as one argument.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElriTia.exe") + "\" \""
            + string.Join("\" \"", args) + "\"");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.EnvironmentVariables["WINSPOOL_DIR"] = _spool;
        using (var p = Process.Start(psi))
        {
            _saida = p.StandardOutput.ReadToEnd();
            _erros = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void ImprimeOsBytesSemAlteracao()
    {
        var pasta = Impressora("EPSON TM-T20", null);
        var recibo = Path.Combine(_spool, "recibo.bin");
        // All 256 byte values, 0x00 through 0xFF, so any translation of control or high bytes
        // would change the job file.
        var bytes = Enumerable.Range(0, 256).Select(delegate(int i) { return (byte)i; }).ToArray();
        File.WriteAllBytes(recibo, bytes);
        Assert.Equal(0, Imprimir("EPSON TM-T20", recibo));
        Assert.Equal("PRINT_OK\n", _saida);
        Assert.Contains("INFO: Usando data type: RAW\n", _erros);
        File.WriteAllBytes(recibo, new byte[] { 0x1b, 0x40, 0x0a });
        Assert.Equal(0, Imprimir("EPSON TM-T20", recibo));
        // Jobs are numbered per printer from 1, in the order they were sent.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(pasta, "job-1.prn")));
        Assert.Equal(new byte[] { 0x1b, 0x40, 0x0a }, File.ReadAllBytes(Path.Combine(pasta, "job-2.prn")));
    }

    [Fact]
    public void TipoDeDadosRecusadoPassaAoProximo()
    {
        // The printer folder plus .. puts the receipt directly in the spool folder, outside any
        // printer.
        var recibo = Path.Combine(Impressora("FF", "TEXT\nRAW [FF auto]\n"), "..", "recibo.bin");
        File.WriteAllText(recibo, "x");
        Assert.Equal(0, Imprimir("FF", recibo));
        // TEXT is listed first, but RAW [FF auto] is the type used.
        Assert.Contains("INFO: Usando data type: RAW [FF auto]\n", _erros);

        Impressora("GDI", "NT EMF 1.008\n");
        Assert.Equal(0, Imprimir("GDI", recibo));
        // With only an EMF type listed, the printer default is used and logged as (padrao).
        Assert.Contains("INFO: Usando data type: (padrao)\n", _erros);

        var nenhum = Impressora("Nenhum", "");
        Assert.Equal(1, Imprimir("Nenhum", recibo));
        Assert.StartsWith("PRINT_ERROR: Nenhum data type suportado pelo driver", _erros);
        // A refused job leaves no .prn file.
        Assert.Empty(Directory.GetFiles(nenhum, "*.prn"));
    }

    [Fact]
    public void ImpressoraDesconhecidaArquivoFaltandoEUso()
    {
        var recibo = Path.Combine(Impressora("EPSON TM-T20", null), "..", "recibo.bin");
        File.WriteAllText(recibo, "x");
        Assert.Equal(1, Imprimir("Nada", recibo));
        // A printer with no spool folder gives exit code 1 and Win32Error 1801 on stderr.
        Assert.Equal("PRINT_ERROR: OpenPrinter falhou - impressora 'Nada' nao encontrada ou offline. (Win32Error=1801)\n", _erros);
        Assert.Equal(1, Imprimir("EPSON TM-T20", recibo + ".falta"));
        Assert.StartsWith("PRINT_ERROR: ", _erros);
        // With only one argument the run gives the usage text and exit code 2, and nothing on
        // stdout.
        Assert.Equal(2, Imprimir("EPSON TM-T20"));
        Assert.StartsWith("Uso: ElriTia.exe", _erros);
        Assert.Equal("", _saida);
    }
}
