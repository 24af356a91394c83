// Example host: does the integrator's part for plugin_siappa and no more.
// Usage: host Versao | RetornaURLs | <operation> <request.xml> <url>
// The working directory is the host's: the pre-invoice file and the lotes\… files are there.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

class Host
{
    /// <summary>
    /// Deserializes the request file named on the command line into T with XmlSerializer, so its
    /// element names must match T's member names; the stream is closed even when deserialization
    /// throws.
    /// </summary>
    static T Le<T>(string arquivo)
    {
        using (Stream entrada = File.OpenRead(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(entrada);
    }

    static int Main(string[] args)
    {
        // Set before the plug-in is created or called, so any culture-dependent formatting or
        // parsing inside it sees pt-BR.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
        IPluginSolucao plugin = new plugins.plugin_siappa();
        string resposta = "", homologacao = "";
        // args[0] picks the operation; the request operations also read args[1] (request file) and
        // args[2] (service URL), and a missing argument throws IndexOutOfRangeException. The
        // certificate is always null.
        switch (args[0])
        {
            case "Versao": plugin.Versao(ref resposta); break;
            // Production URL first, homologation URL on the next line.
            case "RetornaURLs": plugin.RetornaURLs(ref resposta, ref homologacao); resposta += Environment.NewLine + homologacao; break;
            case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, ref resposta); break;
            // One attempt with a zero interval.
            case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, 1, 0, ref resposta); break;
            case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], null, ref resposta); break;
            case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], null, ref resposta); break;
            case "ConsultarNfse": plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), args[2], null, ref resposta); break;
            case "CancelarNfse": plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2], null, ref resposta); break;
            // Exit code 2, with nothing written to standard output.
            default: Console.Error.WriteLine("Unknown operation: " + args[0]); return 2;
        }
        // Whatever the plug-in put in resposta is printed, its error XML included, and the exit
        // code is 0.
        Console.WriteLine(resposta);
        return 0;
    }
}
