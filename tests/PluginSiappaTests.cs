using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using Xunit;

// The plug-in works in the host's working directory under the pt-BR culture: each test gets a
// directory of its own and a new SIAPPA stand-in on a loopback port; one class, so none run at once.
public class PluginSiappaTests : IDisposable
{
    const string Cnpj = "11222333000181";
    /// <summary>
    /// The file name the plug-in looks for in the working directory, as the missing-file test
    /// asserts.
    /// </summary>
    const string PreNota = Cnpj + "_00000001_Pre_NFS_e.xml";
    /// <summary>
    /// Samples sit next to the test binaries, since the working directory is replaced by each test.
    /// </summary>
    static readonly string amostras = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "amostras");
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the directory from before
    /// the change.
    /// </summary>
    readonly string pastaAnterior = Environment.CurrentDirectory;
    readonly string pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly IPluginSolucao plugin = new plugins.plugin_siappa();
    readonly siappa.Servidor servidor;
    readonly string url;

    public PluginSiappaTests()
    {
        Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
        Directory.CreateDirectory(pasta);
        Environment.CurrentDirectory = pasta;
        // Port 0 makes the system pick a free port; the listener is stopped at once so
        // HttpListener can bind that port.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/issqn/servlet/";
        livre.Stop();
        servidor = new siappa.Servidor(url);
    }

    public void Dispose()
    {
        servidor.Stop();
        Environment.CurrentDirectory = pastaAnterior;
        // Recursive, so the lotes files the plug-in wrote go too.
        Directory.Delete(pasta, true);
    }

    static T Amostra<T>(string arquivo)
    {
        using (Stream entrada = File.OpenRead(Path.Combine(amostras, arquivo)))
            return (T)new XmlSerializer(typeof(T)).Deserialize(entrada);
    }

    string Envia(BeltaroEnviarLoteRpsEnvio envio = null)
    {
        // Overwrite, so a second Envia in the same test finds the file again.
        File.Copy(Path.Combine(amostras, PreNota), PreNota, true);
        string resposta = "";
        // With no argument each call reads a fresh copy of the sample batch.
        plugin.BeltaroEnviarLoteRps(envio ?? Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, null, ref resposta);
        return resposta;
    }

    [Fact]
    public void VersaoRetornaUrlsESincrono()
    {
        string versao = "", producao = "", homologacao = "", resposta = "";
        plugin.Versao(ref versao);
        plugin.RetornaURLs(ref producao, ref homologacao);
        plugin.BeltaroEnviarLoteRpsSincrono(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, null, 1, 0, ref resposta);
        // Only Versao and RetornaURLs answer here; the synchronous send gives the "not
        // implemented" message.
        Assert.Equal("2", versao);
        Assert.EndsWith("/issqn_MUNICIPIO/servlet/", producao);
        Assert.EndsWith("/issqn_MUNICIPIO/servlet/", homologacao);
        Assert.Contains("<Mensagem>Operação EnviarLoteRpsSincrono", resposta);
    }

    [Fact]
    public void EnviarLoteRpsSemArquivoDePreNota()
    {
        string resposta = "";
        plugin.BeltaroEnviarLoteRps(Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml"), url, null, ref resposta);
        // No Envia ran, so the fresh folder has no pre-invoice file: the plug-in names it in an
        // E99 message and creates no lotes folder.
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>O arquivo [ " + PreNota + " ]", resposta);
        Assert.False(Directory.Exists("lotes"));
    }

    [Fact]
    public void EnviarLoteRpsComRpsForaDoArquivo()
    {
        BeltaroEnviarLoteRpsEnvio envio = Amostra<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "0009";
        string resposta = Envia(envio);
        // "0009" is reported as 9, and the range 5 to 6 comes from the sample pre-invoice file.
        Assert.Contains("<Codigo>E99</Codigo><Mensagem>Número do RPS [ 9 ]", resposta);
        Assert.Contains("período de ( 5 a 6 )", resposta);
        Assert.False(Directory.Exists("lotes"));
    }

    [Fact]
    public void EnviarLoteRps()
    {
        string resposta = Envia();
        // The protocol reads as bloco.detalhe.validation code, the form retDadosBloco splits in
        // the last test: bloco 1, detalhe 5.
        Assert.Contains("<Protocolo>1.5.7F3K9Q2M</Protocolo>", resposta);
        Assert.Equal(new[] { "7F3K9Q2M" }, File.ReadAllLines("lotes\\" + Cnpj + ".1.5"));
        string[] nota = File.ReadAllLines("lotes\\" + Cnpj + ".1");
        Assert.Equal(new[] { "7F3K9Q2M", "1", "5", "1", "1", "1401" }, new ArraySegment<string>(nota, 0, 6));
        Assert.Equal(DateTime.Now.Year.ToString(), nota[8]);

        resposta = Envia();
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>102</Codigo><Mensagem>Pré-NFS-e já utilizada", resposta);
    }

    [Fact]
    public void ConsultarLoteRps()
    {
        Envia();
        BeltaroConsultarLoteRpsEnvio envio = Amostra<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
        string codigo = File.ReadAllLines("lotes\\" + Cnpj + ".1")[6];
        string resposta = "";
        plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
        Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero><CodigoVerificacao>" + codigo + "</CodigoVerificacao>", resposta);

        envio.ConsultarLoteRpsEnvio.Protocolo = "1.6.B8W4N1X6";
        plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
        Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>201</Codigo>", resposta);
    }

    [Fact]
    public void ConsultarNfseRps()
    {
        Envia();
        string resposta = "";
        plugin.BeltaroConsultarNfseRps(Amostra<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml"), url, null, ref resposta);
        Assert.Contains("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
        Assert.Contains("<IdentificacaoRps><Numero>5</Numero><Serie>1</Serie>", resposta);
    }

    [Fact]
    public void ConsultarNfse()
    {
        Envia();
        BeltaroConsultarNfseEnvio envio = Amostra<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml");
        // Leading zeros must still match NFS-e 1 issued by Envia.
        envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "0001";
        string resposta = "";
        plugin.BeltaroConsultarNfse(envio, url, null, ref resposta);
        Assert.Contains("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
    }

    [Fact]
    public void CancelarNfse()
    {
        Envia();
        BeltaroCancelarNfseEnvio envio = Amostra<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
        string resposta = "";
        plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
        Assert.Contains("<RetCancelamento xmlns=\"\"><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero>", resposta);

        plugin.BeltaroCancelarNfse(envio, url, null, ref resposta);
        Assert.Contains("<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>303</Codigo><Mensagem>NFS-e já cancelada", resposta);
    }

    [Fact]
    public void FormataValor()
    {
        // Two decimals with a dot and no thousands separator, though the culture is pt-BR.
        Assert.Equal("1234567.80", new plugins.plugin_siappa().FormataValor(1234567.8m));
    }

    [Fact]
    public void ProtocoloEDataDoServico()
    {
        plugins.plugin_siappa siappa = new plugins.plugin_siappa();
        int bloco = 0, detalhe = 0;
        string validacao = "";
        // Spaces around each part are trimmed: " 3 . 15 . ABC " gives 3, 15 and "ABC".
        siappa.retDadosBloco(" 3 . 15 . ABC ", ref bloco, ref detalhe, ref validacao);
        Assert.Equal(new object[] { 3, 15, "ABC" }, new object[] { bloco, detalhe, validacao });
        // The service's dd/MM/yyyy HH:mm:ss becomes yyyy-MM-ddTHH:mm:ss.
        Assert.Equal("2026-12-13T09:05:07", siappa.ConverteDataHora("13/12/2026 09:05:07"));
    }
}
