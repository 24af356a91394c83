// Stand-in for the SIAPPA municipal web services, which can't be had here: a small working replacement
// of the three SOAP 1.1 operations plugin_siappa calls (issue ws_001, consult ws_003, cancel ws_002),
// answered from what it receives. What it issued is kept in memory while it runs.
// Start: mono siappa.exe http://127.0.0.1:8080/issqn/servlet/
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace siappa
{
    public class Servidor
    {
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace ns = "issqnwebev3v2";

        class Nota
        {
            public long Numero;
            public string CodigoPreNota, CodigoVerificacao, DataHora;
            public bool Cancelada;
        }

        readonly HttpListener listener = new HttpListener();
        // Issued NFS-e by "CNPJ|bloco|detalhe" (the pre-invoice) and by "CNPJ|número".
        readonly Dictionary<string, Nota> porPreNota = new Dictionary<string, Nota>();
        readonly Dictionary<string, Nota> porNumero = new Dictionary<string, Nota>();
        readonly Dictionary<string, long> ultimoNumero = new Dictionary<string, long>();

        public static void Main(string[] args)
        {
            new Servidor(args[0]);
            Console.WriteLine("SIAPPA stand-in at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public Servidor(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try { contexto = listener.GetContext(); }
                catch (Exception) { return; }
                Responde(contexto);
            }
        }

        void Responde(HttpListenerContext contexto)
        {
            string servico = contexto.Request.Url.AbsolutePath.Split('.').Last();
            XElement execute = XDocument.Load(contexto.Request.InputStream).Descendants(soap + "Body").Elements().First();
            XElement entrada = execute.Elements().First();
            Func<string, string> campo = nome => ((string)entrada.Element(ns + nome) ?? "").Trim();
            XElement saida;
            lock (porNumero)
            {
                if (servico == "aws_gera_nfse_x_pnfse") saida = Gera(campo);
                else if (servico == "aws_consulta_nfse_x_pnfse") saida = Consulta(campo);
                else if (servico == "aws_cancela_nfse_x_pnfse") saida = Cancela(campo);
                else { contexto.Response.StatusCode = 404; contexto.Response.Close(); return; }
            }
            XElement corpo = new XElement(ns + (execute.Name.LocalName + "Response"), saida);
            byte[] bytes = Encoding.UTF8.GetBytes(new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body", corpo))).ToString());
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        // Issue: a pre-invoice is issued once, with the next NFS-e number of its CNPJ.
        XElement Gera(Func<string, string> campo)
        {
            string cnpj = campo("ws_001_in_prest_cnpj");
            string preNota = cnpj + "|" + campo("ws_001_in_pnfse_bloco_seq") + "|" + campo("ws_001_in_pnfse_det_seq");
            if (campo("ws_001_in_pnfse_det_cod_val") == "")
                return Saida("Sdt_ws_001_out_gera_nfse_x_pnfse", "ws_001_out_", "N", "101", "Código de validação da pré-NFS-e não informado");
            if (porPreNota.ContainsKey(preNota))
                return Saida("Sdt_ws_001_out_gera_nfse_x_pnfse", "ws_001_out_", "N", "102", "Pré-NFS-e já utilizada para emitir a NFS-e " + porPreNota[preNota].Numero);

            long numero;
            ultimoNumero.TryGetValue(cnpj, out numero);
            DateTime agora = DateTime.Now;
            Nota nota = new Nota
            {
                Numero = ultimoNumero[cnpj] = numero + 1,
                CodigoPreNota = campo("ws_001_in_pnfse_det_cod_val"),
                CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant(),
                DataHora = agora.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            };
            porPreNota[preNota] = porNumero[cnpj + "|" + nota.Numero] = nota;
            return Saida("Sdt_ws_001_out_gera_nfse_x_pnfse", "ws_001_out_", "S", "000", "NFS-e gerada",
                "nfse_numero", nota.Numero, "nfse_data_hora", nota.DataHora, "nfse_codigo_validacao", nota.CodigoVerificacao,
                "nfse_codigo_especie", 1, "nfse_codigo_atividade", campo("ws_001_in_nfse_cod_atividade"),
                "nfse_mes_p_a", agora.Month, "nfse_ano_p_a", agora.Year);
        }

        // Consult: by CNPJ, bloco, detalhe and the pre-invoice's validation code.
        XElement Consulta(Func<string, string> campo)
        {
            Nota nota;
            if (!porPreNota.TryGetValue(campo("ws_003_in_prest_cnpj") + "|" + campo("ws_003_in_pnfse_bloco_seq") + "|" + campo("ws_003_in_pnfse_det_seq"), out nota)
                || nota.CodigoPreNota != campo("ws_003_in_pnfse_det_cod_val"))
                return Saida("Sdt_ws_003_out_cons_nfse_x_pnfse", "ws_003_out_", "N", "201", "NFS-e não encontrada para a pré-NFS-e informada");
            return Saida("Sdt_ws_003_out_cons_nfse_x_pnfse", "ws_003_out_", "S", "000", "NFS-e encontrada",
                "nfse_numero", nota.Numero, "nfse_data_hora", nota.DataHora, "nfse_codigo_validacao", nota.CodigoVerificacao);
        }

        // Cancel: by CNPJ, NFS-e number and verification code, once.
        XElement Cancela(Func<string, string> campo)
        {
            Nota nota;
            if (!porNumero.TryGetValue(campo("ws_002_in_prest_cnpj") + "|" + campo("ws_002_in_nfse_numero"), out nota))
                return Saida("Sdt_ws_002_out_canc_nfse_x_pnfse", "ws_002_out_", "N", "301", "NFS-e não encontrada");
            if (nota.CodigoVerificacao != campo("ws_002_in_nfse_codigo_validacao"))
                return Saida("Sdt_ws_002_out_canc_nfse_x_pnfse", "ws_002_out_", "N", "302", "Código de verificação não confere");
            if (nota.Cancelada)
                return Saida("Sdt_ws_002_out_canc_nfse_x_pnfse", "ws_002_out_", "N", "303", "NFS-e já cancelada");
            nota.Cancelada = true;
            return Saida("Sdt_ws_002_out_canc_nfse_x_pnfse", "ws_002_out_", "S", "000", "NFS-e cancelada");
        }

        // The answer: status, code and message, then the named values.
        static XElement Saida(string raiz, string prefixo, string status, string codigo, string mensagem, params object[] valores)
        {
            XElement saida = new XElement(ns + raiz,
                new XElement(ns + (prefixo + "status_retorno"), status),
                new XElement(ns + (prefixo + "codigo_retorno"), codigo),
                new XElement(ns + (prefixo + "msg_retorno"), mensagem));
            for (int i = 0; i < valores.Length; i += 2)
                saida.Add(new XElement(ns + (prefixo + valores[i]), valores[i + 1]));
            return saida;
        }
    }
}
