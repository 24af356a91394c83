// Stand-in for the NFS-e integrator's libraries (nfsecomum, Funcoes): only what plugin_siappa calls.
using System;
using System.Security.Cryptography.X509Certificates;
using nfsetipos;

namespace nfsecomum
{
    // What the integrator calls on a loaded plug-in.
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, Int32 tentativas, Int32 intervalo, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    // The integrator's log: one line to standard error.
    public static class Log
    {
        public static void WriteLine(string texto)
        {
            Console.Error.WriteLine(texto);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Operação " + operacao
                + " não implementada para este município</Mensagem><Correcao>Utilize outra operação</Correcao></MensagemRetorno></ListaMensagemRetorno>";
        }
    }
}

namespace Funcoes
{
    public static class FunGenericas
    {
        // The NFS-e number as the service numbers it: "000123" gives "123".
        public static string retornaNumeroNfse(string numero)
        {
            return Convert.ToInt64(numero.Trim()).ToString();
        }
    }
}
