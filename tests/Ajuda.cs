using System;
using System.Collections.Generic;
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

    public static readonly string Raiz = AcharRaiz();

    private static string AcharRaiz()
    {
        var d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs")))
        {
            d = Path.GetDirectoryName(d.TrimEnd('/'));
        }
        return d;
    }

    // Pasta nova como diretório atual: no Mono os arquivos C:\ProgramData\...
    // da bandeja são nomes de arquivo dessa pasta.
    public static string NovaPasta()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "bandeja-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        Directory.SetCurrentDirectory(pasta);
        typeof(MarcaTray).GetField("_lidoEm", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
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
        while (!condicao())
        {
            Assert.True(DateTime.UtcNow < fim, "tempo esgotado");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Clicar(TrayContext bandeja, string item)
    {
        Icone(bandeja).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(delegate(ToolStripItem i) { return i.Text == item; }).PerformClick();
    }
}
