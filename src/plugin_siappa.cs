/*
 * Sends, queries and cancels service invoices through three web-service proxies (nfse_envio,
 * nfse_consulta, nfse_cancelar). Each public Beltaro method converts its request object into the
 * proxy's flat input record, calls Execute, and reports through a ref resposta string of XML.
 * Sending needs a validation code and block number that come from a local Pre_NFS_e XML file,
 * chosen by CNPJ and series. After a successful send, two files are written under lotes. Later
 * queries by RPS or by range, and cancellations, read those files back, so they work only for
 * invoices this code emitted. Every call also sets process-wide ServicePointManager settings.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Text;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;

using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

using nfsecomum;
using nfsetipos;


namespace plugins
{
    /// <summary>
    /// The class keeps no instance state. Everything that must survive between calls lives in files
    /// relative to the current working directory: the Pre_NFS_e XML files and the lotes folder.
    /// </summary>
    public class plugin_siappa : IPluginSolucao
    {

         #region Variáveis
        /// <summary>
        /// Versao returns VERSAONOVA as the plugin version. VERSAO is only written to the log at
        /// the start of each operation.
        /// </summary>
        const string VERSAONOVA = "2";
        const string VERSAO = "v2 18/04/2016";
        const string NAMESPACE = "";

        #endregion

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Production and homologation receive the same base URL. The operations append a servlet
        /// name such as com.issqnwebev3v2.aws_gera_nfse_x_pnfse directly to the url they get, so
        /// the base must end with a slash.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {      
            producao = "https://siappaapp.jelastic.websolute.net.br/issqn_MUNICIPIO/servlet/";           
            homologacao = "https://siappaapp.jelastic.websolute.net.br/issqn_MUNICIPIO/servlet/";         
        }
        
        //Leitura do certificado
        static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // ServerCertificateValidationCallback is static, so once registered this runs for
            // every HTTPS handshake in the process. A server certificate passes only when
            // SslPolicyErrors is None; a name mismatch or an untrusted chain makes the request
            // fail.
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        #region Funções das NFSe-e

        /// <summary>
        /// Sends only the first RPS of the lot. First the validation code is found in the Pre_NFS_e
        /// file. The request is then converted and sent. On success a protocol is built and two
        /// lotes files are written, which the query and cancel operations depend on. If the lookup
        /// fails, no request is sent and resposta is the error document Busca_CodValidacao built.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siappa BeltaroEnviarLoteRps " + VERSAO);

            string msgRetorno = "";
            string cab_Bloco = "";
            string validacao = "";

            // The RPS number is parsed to int, so leading zeros are dropped. "007" becomes 7, and
            // "7" is the text passed to the lookup. A non-numeric number throws FormatException
            // out of this method.
            int numeroRPS = Convert.ToInt32(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero.ToString().Trim());
            // validacao and cab_Bloco are only guaranteed to be filled when this returns true. On
            // false, msgRetorno holds the answer.
            if(Busca_CodValidacao(
                            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie.Trim(),
                            numeroRPS.ToString(),
                            envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item,
                            ref validacao,
                            ref cab_Bloco,
                            ref msgRetorno
                            )
              )
            {
                Log.WriteLine("validacao:" + validacao);
                // cab_Bloco becomes the block sequence through Convert.ToInt32, so an empty or
                // missing Cab_Bloco_Pre_NFS_e element makes the conversion throw here, uncaught.
                nfse_envio.sdt_ws_001_in_gera_nfse_x_pnfse ntEnviaNota = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio,cab_Bloco,validacao);

                // The request is serialized here only to produce a log copy; the proxy serializes
                // ntEnviaNota itself inside Execute. 512000 is the stream's initial capacity, and
                // it grows if the XML is larger.
                System.IO.Stream reqs = new MemoryStream(512000);
                XmlSerializer xsE = new XmlSerializer(typeof(nfse_envio.sdt_ws_001_in_gera_nfse_x_pnfse));
                xsE.Serialize(reqs, ntEnviaNota);
                reqs.Seek(0, SeekOrigin.Begin);
                byte[] alreqs = new byte[reqs.Length];
                reqs.Read(alreqs, 0, checked((int)reqs.Length));
                string sReqs = Encoding.UTF8.GetString(alreqs);

                // These rewrites remove the xsi/xsd declarations, add a versao attribute and add
                // an explicit encoding. They change only the string written to the log.
                sReqs = sReqs.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "");
                sReqs = sReqs.Replace("<envioLote>", "<envioLote versao=\"1.0\">").Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");

                Log.WriteLine("ENVIO convertido\r\n"+sReqs);

                nfse_envio.ws_gera_nfse_x_pnfse envWebService = new nfse_envio.ws_gera_nfse_x_pnfse();
                // The servlet name is appended to whatever base url the caller passed.
                envWebService.Url = url + "com.issqnwebev3v2.aws_gera_nfse_x_pnfse";

                //Obrigatória para que funcione a autenticado do certificado
                System.Net.ServicePointManager.Expect100Continue = false;

                //Verifica se a url é https, se for, usa o certificado digital.
                if (url.StartsWith("https"))
                {
                    //Validação do certificado
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);

                    //Adiciona o certificado no request
                    envWebService.ClientCertificates.Add(certificado);

                    Log.WriteLine("Cerfificado adicionado");
                }

                // For https urls, the validation callback and the client certificate are now in
                // place. Expect100Continue and the callback are ServicePointManager statics, so
                // they stay in force for later requests by any code in the process.
                Log.WriteLine(" NOTA ENVIADA URL:"+envWebService.Url);

                // Network or SOAP faults from Execute are not caught here. They reach the caller
                // with resposta unchanged and no lotes file written.
                nfse_envio.sdt_ws_001_out_gera_nfse_x_pnfse ntGerada = envWebService.Execute(ntEnviaNota);

                // The reply is serialized the same way, again only to log it.
                reqs = new MemoryStream(512000);
                xsE = new XmlSerializer(typeof(nfse_envio.sdt_ws_001_out_gera_nfse_x_pnfse));
                xsE.Serialize(reqs, ntGerada);
                reqs.Seek(0, SeekOrigin.Begin);
                alreqs = new byte[reqs.Length];
                reqs.Read(alreqs, 0, checked((int)reqs.Length));
                string sGerada = Encoding.UTF8.GetString(alreqs);

                Log.WriteLine("RESPOSTA\r\n" + sGerada);


                // Here status "N" means refusal and any other value means success, whereas the
                // query and cancel paths require "S" for success. The message text is escaped with
                // SecurityElement.Escape so that < or & cannot break the XML; the code is inserted
                // as is.
                if (ntGerada.ws_001_out_status_retorno.Equals("N"))
                    resposta = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>" + ntGerada.ws_001_out_codigo_retorno + "</Codigo><Mensagem>"
                    + SecurityElement.Escape(ntGerada.ws_001_out_msg_retorno) + "</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                else
                {
                    // Example: block 3, detail 15 and code AB12 give the protocol "3.15.AB12". A
                    // later lot query splits it back on dots into the same three values, so a code
                    // that contains a dot would be cut short there.
                    string protocolo = ntEnviaNota.ws_001_in_pnfse_bloco_seq + "." + ntEnviaNota.ws_001_in_pnfse_det_seq + "." + ntEnviaNota.ws_001_in_pnfse_det_cod_val;
                    // NumeroLote is echoed from the request. DataRecebimento is the service's
                    // emission time reformatted by ConverteDataHora, which throws if that text is
                    // not a date in the current culture.
                    resposta = "<EnviarLoteRpsResposta><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" +
                        ConverteDataHora(ntGerada.ws_001_out_nfse_data_hora) + "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo></EnviarLoteRpsResposta>";

                    //Monta o nome do arquivo
                    string arquivo = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item + "." + ntEnviaNota.ws_001_in_pnfse_bloco_seq + "." + ntEnviaNota.ws_001_in_pnfse_det_seq;
                    numeroRPS = Convert.ToInt32(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
                    // The first file, lotes\CNPJ.block.detail, holds only the validation code.
                    // ConverteConsultarNfseRpsEnvio reads it back through BuscaDado.
                    string dados_chave = ntEnviaNota.ws_001_in_pnfse_det_cod_val.ToString();
                    GravaArquivo(dados_chave, arquivo);

                    // The second file, lotes\CNPJ.NFS-e number, keeps the nine values that
                    // cancellation needs, in the line order ConverteCancelarNfseEnvio reads. Range
                    // queries read its first three lines.
                    arquivo = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item + "." + ntGerada.ws_001_out_nfse_numero;
                    GravaArquivoNota(ntEnviaNota,ntGerada, arquivo);

                }
            }
            else
            {
                // msgRetorno already holds a complete EnviarLoteRpsResposta error document, so it
                // is passed on unchanged.
                resposta = msgRetorno;
            }
        }

        /// <summary>
        /// Queries a lot by the protocol the send step returned. Block, detail and code are
        /// recovered from it, and the answer is a ConsultarLoteRpsResposta built from the single
        /// NFS-e the service reports.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siappa BeltaroConsultarLoteRps "+VERSAO);

            string msgRetorno = "";
            // A protocol with fewer than three dot-separated parts, or non-numeric first two
            // parts, throws during conversion. That happens before any request, and it is not
            // caught here.
            nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse ntConsultaNota = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio, envio);

            System.IO.Stream reqs = new MemoryStream(512000);
            XmlSerializer xsE = new XmlSerializer(typeof(nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse));
            xsE.Serialize(reqs, ntConsultaNota);
            reqs.Seek(0, SeekOrigin.Begin);
            byte[] alreqs = new byte[reqs.Length];
            reqs.Read(alreqs, 0, checked((int)reqs.Length));
            string sReqs = Encoding.UTF8.GetString(alreqs);


            Log.WriteLine("ENVIO convertido\r\n" + sReqs);

            nfse_consulta.ws_consulta_nfse_x_pnfse envWebService = new nfse_consulta.ws_consulta_nfse_x_pnfse();
            envWebService.Url = url + "com.issqnwebev3v2.aws_consulta_nfse_x_pnfse";

            //Obrigatória para que funcione a autenticado do certificado
            System.Net.ServicePointManager.Expect100Continue = false;

            //Verifica se a url é https, se for, usa o certificado digital.
            if (url.StartsWith("https"))
            {
                //Validação do certificado
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);

                //Adiciona o certificado no request
                envWebService.ClientCertificates.Add(certificado);
            }

            // Faults from Execute propagate to the caller; the try below covers only building the
            // answer.
            nfse_consulta.sdt_ws_003_out_cons_nfse_x_pnfse ntConsultada = envWebService.Execute(ntConsultaNota);

            reqs = new MemoryStream(512000);
            xsE = new XmlSerializer(typeof(nfse_consulta.sdt_ws_003_out_cons_nfse_x_pnfse));
            xsE.Serialize(reqs, ntConsultada);
            reqs.Seek(0, SeekOrigin.Begin);
            alreqs = new byte[reqs.Length];
            reqs.Read(alreqs, 0, checked((int)reqs.Length));
            string sConsultada = Encoding.UTF8.GetString(alreqs);


            Log.WriteLine("RESPOSTA\r\n" + sConsultada);
            // Success produces Situacao 4 and refusal produces Situacao 3. If building the answer
            // throws, for example on a null status or a date ConverteDataHora cannot parse, the
            // catch answers E99 with Situacao 1 and the detail stays only in the log.
            try
            {
                if (ntConsultada.ws_003_out_status_retorno.Equals("S"))
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" + MontaCompNfse(ntConsultada, ntConsultaNota) + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    // msgRetorno starts empty, so exactly one MensagemRetorno is emitted.
                    msgRetorno = msgRetorno + "<MensagemRetorno><Codigo>" + ntConsultada.ws_003_out_codigo_retorno + "</Codigo><Mensagem>" + SecurityElement.Escape(ntConsultada.ws_003_out_msg_retorno) + "</Mensagem><Correcao></Correcao></MensagemRetorno>";
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_siappa</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// tentativas and intervalo are ignored. resposta is whatever
        /// Rotinas.OperacaoNaoImplementada returns for this operation name, and no request is sent.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, Int32 tentativas, Int32 intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_siappa BeltaroEnviarLoteRpsSincrono "+ VERSAO);

            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Looks up an NFS-e by RPS. The series and number act as block and detail, and the
        /// validation code comes from the lotes file written when the RPS was sent.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siappa BeltaroConsultarNfseRps "+ VERSAO);

            // Series and number must both be numeric, or the conversion throws before any request
            // is made.
            nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse ntConsultaNota = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio, envio);

            System.IO.Stream reqs = new MemoryStream(512000);
            XmlSerializer xsE = new XmlSerializer(typeof(nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse));
            xsE.Serialize(reqs, ntConsultaNota);
            reqs.Seek(0, SeekOrigin.Begin);
            byte[] alreqs = new byte[reqs.Length];
            reqs.Read(alreqs, 0, checked((int)reqs.Length));
            string sReqs = Encoding.UTF8.GetString(alreqs);


            Log.WriteLine("ENVIO convertido\r\n" + sReqs);

            nfse_consulta.ws_consulta_nfse_x_pnfse envWebService = new nfse_consulta.ws_consulta_nfse_x_pnfse();
            envWebService.Url = url + "com.issqnwebev3v2.aws_consulta_nfse_x_pnfse";

            //Obrigatória para que funcione a autenticado do certificado
            System.Net.ServicePointManager.Expect100Continue = false;

            //Verifica se a url é https, se for, usa o certificado digital.
            if (url.StartsWith("https"))
            {
                //Validação do certificado
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);

                //Adiciona o certificado no request
                envWebService.ClientCertificates.Add(certificado);
            }

            nfse_consulta.sdt_ws_003_out_cons_nfse_x_pnfse ntConsultada = envWebService.Execute(ntConsultaNota);

            reqs = new MemoryStream(512000);
            xsE = new XmlSerializer(typeof(nfse_consulta.sdt_ws_003_out_cons_nfse_x_pnfse));
            xsE.Serialize(reqs, ntConsultada);
            reqs.Seek(0, SeekOrigin.Begin);
            alreqs = new byte[reqs.Length];
            reqs.Read(alreqs, 0, checked((int)reqs.Length));
            string sConsultada = Encoding.UTF8.GetString(alreqs);

            Log.WriteLine("RESPOSTA\r\n" + sConsultada);

            string msgRetorno = "";
            try
            {
                // On success the body is one CompNfse with no Situacao element, unlike the lot
                // query.
                if (ntConsultada.ws_003_out_status_retorno.Equals("S"))
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(ntConsultada, ntConsultaNota) + "</ConsultarNfseRpsResposta>";
                else
                {
                    msgRetorno = msgRetorno + "<MensagemRetorno><Codigo>" + ntConsultada.ws_003_out_codigo_retorno + "</Codigo><Mensagem>" + SecurityElement.Escape(ntConsultada.ws_003_out_msg_retorno) + "</Mensagem><Correcao></Correcao></MensagemRetorno>";
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_siappa</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
        }

        /// <summary>
        /// Queries a range, but only NumeroNfseInicial is used to find the stored data, so a single
        /// CompNfse comes back whatever the range.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siappa BeltaroConsultarNfse "+VERSAO);

            // If the lotes file for the first number cannot be read, the request still goes out,
            // with zero block and detail and an empty code.
            nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse ntConsultaNota = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio, envio);

            System.IO.Stream reqs = new MemoryStream(512000);
            XmlSerializer xsE = new XmlSerializer(typeof(nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse));
            xsE.Serialize(reqs, ntConsultaNota);
            reqs.Seek(0, SeekOrigin.Begin);
            byte[] alreqs = new byte[reqs.Length];
            reqs.Read(alreqs, 0, checked((int)reqs.Length));
            string sReqs = Encoding.UTF8.GetString(alreqs);

            Log.WriteLine("ENVIO convertido\r\n" + sReqs);

            nfse_consulta.ws_consulta_nfse_x_pnfse envWebService = new nfse_consulta.ws_consulta_nfse_x_pnfse();
            envWebService.Url = url + "com.issqnwebev3v2.aws_consulta_nfse_x_pnfse";

            //Verifica se a url é https, se for, usa o certificado digital.
            if (url.StartsWith("https"))
            {
                //Validação do certificado
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);

                //Adiciona o certificado no request
                envWebService.ClientCertificates.Add(certificado);
            }

            nfse_consulta.sdt_ws_003_out_cons_nfse_x_pnfse ntConsultada = envWebService.Execute(ntConsultaNota);

            reqs = new MemoryStream(512000);
            xsE = new XmlSerializer(typeof(nfse_consulta.sdt_ws_003_out_cons_nfse_x_pnfse));
            xsE.Serialize(reqs, ntConsultada);
            reqs.Seek(0, SeekOrigin.Begin);
            alreqs = new byte[reqs.Length];
            reqs.Read(alreqs, 0, checked((int)reqs.Length));
            string sConsultada = Encoding.UTF8.GetString(alreqs);

            Log.WriteLine("RESPOSTA\r\n" + sConsultada);

            string msgRetorno = "";

            try
            {
                if (ntConsultada.ws_003_out_status_retorno.Equals("S"))
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(ntConsultada, ntConsultaNota) + "</ConsultarNfseFaixaResposta>";
                else
                {
                    msgRetorno = msgRetorno + "<MensagemRetorno><Codigo>" + ntConsultada.ws_003_out_codigo_retorno + "</Codigo><Mensagem>" + SecurityElement.Escape(ntConsultada.ws_003_out_msg_retorno) + "</Mensagem><Correcao></Correcao></MensagemRetorno>";
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_siappa</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
        }


        /// <summary>
        /// Cancels one NFS-e. If its lotes file cannot be read, the answer is E99 and the service
        /// is never contacted. Other exceptions, including those from Execute, propagate.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_siappa BeltaroCancelarNfse "+VERSAO);

            nfse_cancelar.sdt_ws_002_in_canc_nfse_x_pnfse ntCancelaNota;
            try
            {
                // ConverteCancelarNfseEnvio wraps every read error in IOException. A
                // FormatException or OverflowException from its numeric conversions after reading
                // is not an IOException and escapes this catch.
                ntCancelaNota = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio, envio);
            }
            catch (IOException e)
            {
                // Without a readable lotes file there is nothing to cancel with: no web call.
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>" + SecurityElement.Escape(e.Message) + "</Mensagem><Correcao>Cancelar somente NFS-e emitida por este integrador.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
                return;
            }

            System.IO.Stream reqs = new MemoryStream(512000);
            XmlSerializer xsE = new XmlSerializer(typeof(nfse_cancelar.sdt_ws_002_in_canc_nfse_x_pnfse));
            xsE.Serialize(reqs, ntCancelaNota);
            reqs.Seek(0, SeekOrigin.Begin);
            byte[] alreqs = new byte[reqs.Length];
            reqs.Read(alreqs, 0, checked((int)reqs.Length));
            string sReqs = Encoding.UTF8.GetString(alreqs);

            Log.WriteLine("ENVIO convertido\r\n" + sReqs);

            nfse_cancelar.ws_cancela_nfse_x_pnfse envWebService = new nfse_cancelar.ws_cancela_nfse_x_pnfse();
            envWebService.Url = url + "com.issqnwebev3v2.aws_cancela_nfse_x_pnfse";

            //Obrigatória para que funcione a autenticado do certificado
            System.Net.ServicePointManager.Expect100Continue = false;

            //Verifica se a url é https, se for, usa o certificado digital.
            if (url.StartsWith("https"))
            {
                //Validação do certificado
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);

                //Adiciona o certificado no request
                envWebService.ClientCertificates.Add(certificado);
            }

            // The request carries values the service returned at emission, which is why the lotes
            // file written at send time is required here.
            nfse_cancelar.sdt_ws_002_out_canc_nfse_x_pnfse ntCancelada = envWebService.Execute(ntCancelaNota);

            reqs = new MemoryStream(512000);
            xsE = new XmlSerializer(typeof(nfse_cancelar.sdt_ws_002_out_canc_nfse_x_pnfse));
            xsE.Serialize(reqs, ntCancelada);
            reqs.Seek(0, SeekOrigin.Begin);
            alreqs = new byte[reqs.Length];
            reqs.Read(alreqs, 0, checked((int)reqs.Length));
            string sCancelada = Encoding.UTF8.GetString(alreqs);


            Log.WriteLine("RESPOSTA\r\n" + sCancelada);

            try
            {
                // On "S" the confirmation is built from the request data by MontaRetCancelamento;
                // no field of the service reply other than the status is copied in.
                if (ntCancelada.ws_002_out_status_retorno.Equals("S"))
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(ntCancelada, envio) + "</CancelarNfseResposta>";
                else
                {
                    string msgRetorno;
                    // The return code is converted with ToString before insertion, and the message
                    // is escaped as in the other operations.
                    msgRetorno = "<MensagemRetorno><Codigo>" + ntCancelada.ws_002_out_codigo_retorno.ToString() + "</Codigo><Mensagem>" + SecurityElement.Escape(ntCancelada.ws_002_out_msg_retorno) + "</Mensagem><Correcao></Correcao></MensagemRetorno>";
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_siappa</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

        }

        #endregion

        #region Conversão de Funções
        /// <summary>
        /// Maps the first RPS of the lot onto the service's flat input record. Where the source has
        /// no equivalent, fixed values are used, such as "." as the short description and "Rua" as
        /// the street type.
        /// </summary>
        private nfse_envio.sdt_ws_001_in_gera_nfse_x_pnfse ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig,BeltaroEnviarLoteRpsEnvio envio,string cabecalho_bloco, string validacao)
        {
            nfse_envio.sdt_ws_001_in_gera_nfse_x_pnfse dest = new nfse_envio.sdt_ws_001_in_gera_nfse_x_pnfse();

            // Only Ambiente "p" selects "D"; any other value, including "P", selects "T", and a
            // null Ambiente throws.
            if (envio.Ambiente.Equals("p"))
                dest.ws_001_in_opcao_execucao = "D";
            else
                dest.ws_001_in_opcao_execucao = "T";
            
            dest.ws_001_in_prest_cnpj=orig.LoteRps.CpfCnpj.Item;            

            // Without Credenciais, the password and inscription stay unset. Usuario must be
            // numeric; it is parsed to Int64 here but to Int32 in the query and cancel converters.
            if (envio.Credenciais != null)
            {
                dest.ws_001_in_pnfse_senha = envio.Credenciais.Senha;
                dest.ws_001_in_prest_insc_seq = Convert.ToInt64(envio.Credenciais.Usuario);
            }

            // The block comes from the Pre_NFS_e header, and the detail is the RPS number with
            // leading zeros dropped, so the protocol's middle part equals the RPS number.
            dest.ws_001_in_pnfse_bloco_seq=Convert.ToInt32(cabecalho_bloco);            
            dest.ws_001_in_pnfse_det_seq=Convert.ToInt32(orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero.Trim());
            dest.ws_001_in_pnfse_det_cod_val=validacao;

            dest.ws_001_in_nfse_desc_detalhada = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao;
            dest.ws_001_in_nfse_desc_resumida = ".";
            
            tcInfDeclaracaoPrestacaoServico servRec = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            tcDadosServico servico = servRec.Servico;
            tcDadosTomador tomador = servRec.Tomador;

            // The nature is "J" only when the CpfCnpj choice is Cnpj; a Cpf gives "F". If there is
            // no identification, both fields stay unset.
            if (tomador.IdentificacaoTomador != null)
            {
                if (tomador.IdentificacaoTomador.CpfCnpj != null)
                {
                    dest.ws_001_in_tom_nat = (tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj) ? "J" : "F";
                    dest.ws_001_in_tom_cpf_cnpj = tomador.IdentificacaoTomador.CpfCnpj.Item;
                }
            }

            dest.ws_001_in_tom_nome_rso = tomador.RazaoSocial;

            // The city name is taken from the first ComplementoRps entry, not from the taker's
            // address, and the street type is always "Rua".
            if (tomador.Endereco!=null)
            {
                dest.ws_001_in_tom_end_log_tip = "Rua";
                dest.ws_001_in_tom_end_log_des=tomador.Endereco.Endereco;
                dest.ws_001_in_tom_end_nro=tomador.Endereco.Numero;
                dest.ws_001_in_tom_end_compl=tomador.Endereco.Complemento;
                dest.ws_001_in_tom_end_bairro=tomador.Endereco.Bairro;
                dest.ws_001_in_tom_end_cidade=envio.ComplementoRps[0].NomeMunicipioTomador;
                dest.ws_001_in_tom_end_uf=tomador.Endereco.Uf;
                // A null Cep is skipped so the field keeps its initial value.
                if (tomador.Endereco.Cep!=null)
                    dest.ws_001_in_tom_end_cep=tomador.Endereco.Cep;
            }


            if (tomador.Contato != null)
            {
                dest.ws_001_in_tom_e_mail = tomador.Contato.Email; 
            }

            tcValoresDeclaracaoServico valores = servico.Valores;

            // The list item loses its dots before parsing: "14.01" becomes 1401. A non-numeric
            // item or a null item throws.
            dest.ws_001_in_nfse_cod_atividade = Convert.ToInt32(servico.ItemListaServico.Replace(".", ""));
            // Both discounts are subtracted before conversion to double: 1000 − 50 − 20 gives 930.
            dest.ws_001_in_nfse_valor_bruto = Convert.ToDouble(valores.ValorServicos - valores.DescontoCondicionado - valores.DescontoIncondicionado);

            // IssRetido 2 gives an empty location. IssRetido 1 gives "S" when the taker's
            // municipality code equals the provider's, else "N". Any other value leaves the field
            // as the generated type initialises it.
            if (servico.IssRetido == 2)
                dest.ws_001_in_nfse_local_retencao = "";
            else if (servico.IssRetido == 1)
            {
                if (tomador.Endereco.CodigoMunicipio == envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                    dest.ws_001_in_nfse_local_retencao = "S";
                else
                    dest.ws_001_in_nfse_local_retencao = "N";
            }

            // The rate is sent only when the location is "N"; for "S" and "" it stays unset.
            if (dest.ws_001_in_nfse_local_retencao.Equals("N"))
                dest.ws_001_in_nfse_aliquota_aplicada = Convert.ToDouble(valores.Aliquota);
            
            
            
            // The service is asked to email the invoice only when the taker has a non-empty email
            // address.
            if (dest.ws_001_in_tom_e_mail!=null && !dest.ws_001_in_tom_e_mail.Equals(""))
                     dest.ws_001_in_nfse_opcao_envio_e_mail ="S";
            else
                     dest.ws_001_in_nfse_opcao_envio_e_mail ="N";
     
            
            return dest;

        }

        /// <summary>
        /// Rebuilds the query key from the protocol text, whose form is block.detail.code.
        /// </summary>
        public nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse ConverteConsultarLoteRpsEnvio(ConsultarLoteRpsEnvio orig,BeltaroConsultarLoteRpsEnvio envio)
        {
            //Recupera o numero do Lote
            int bloco_seq = 0;
            int detalhe_seq = 0;
            string validacao = "";

            retDadosBloco(orig.Protocolo, ref bloco_seq, ref detalhe_seq, ref validacao);

            nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse dest = new nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse();

            dest.ws_003_in_pnfse_bloco_seq = bloco_seq;
            dest.ws_003_in_pnfse_det_cod_val = validacao;
            dest.ws_003_in_pnfse_det_seq = detalhe_seq;
            dest.ws_003_in_prest_cnpj = orig.Prestador.CpfCnpj.Item;

            if (envio.Credenciais != null)
            {
                // The inscription is parsed as Int32 here, so a Usuario beyond Int32 range throws
                // OverflowException.
                dest.ws_003_in_prest_insc_seq = Convert.ToInt32(envio.Credenciais.Usuario);
                dest.ws_003_in_pnfse_senha = envio.Credenciais.Senha;
            }

            return dest;
        }

        /// <summary>
        /// Example: CNPJ 111, series 3 and number 15 read lotes\111.3.15. If that file is missing,
        /// BuscaDado returns "" and the query is still sent with an empty code.
        /// </summary>
        public nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse ConverteConsultarNfseRpsEnvio(ConsultarNfseRpsEnvio orig,BeltaroConsultarNfseRpsEnvio envio)
        {
            // The series is used as the block number, so the file written at send time is found
            // only when the RPS series equals the Cab_Bloco_Pre_NFS_e value used then.
            int bloco_seq = Convert.ToInt32(orig.IdentificacaoRps.Serie.Trim());
            int detalhe_seq = Convert.ToInt32(orig.IdentificacaoRps.Numero.ToString().Trim());
            //Monta o nome do arquivo
            string arquivo = orig.Prestador.CpfCnpj.Item + "." + bloco_seq + "." + detalhe_seq;
            string cod_validacao = BuscaDado(arquivo);

            nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse dest = new nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse();

            dest.ws_003_in_prest_cnpj = orig.Prestador.CpfCnpj.Item;
            dest.ws_003_in_pnfse_bloco_seq = bloco_seq;
            dest.ws_003_in_pnfse_det_cod_val = cod_validacao;
            dest.ws_003_in_pnfse_det_seq = detalhe_seq;
      
            if (envio.Credenciais != null)
            {
                dest.ws_003_in_prest_insc_seq = Convert.ToInt32(envio.Credenciais.Usuario);
                dest.ws_003_in_pnfse_senha = envio.Credenciais.Senha;
            }

            return dest;
        }

        public nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse ConverteConsultarNfseEnvio(ConsultarNfseFaixaEnvio orig, BeltaroConsultarNfseEnvio envio)
        {
            nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse dest = new nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse();

            int bloco_seq = 0, detalhe_seq = 0;
            string validacao = "";

            // The name must match the one the send step wrote, CNPJ + "." + NFS-e number as the
            // service returned it, so retornaNumeroNfse has to yield that same text.
            string nome_arquivo = orig.Prestador.CpfCnpj.Item + "." + Funcoes.FunGenericas.retornaNumeroNfse(orig.Faixa.NumeroNfseInicial);

            // Reads the first three lines: validation code, block, detail. Any failure is only
            // logged and leaves 0, 0 and "" in the request.
            try
            {
                StreamReader freader = new StreamReader("lotes\\" + nome_arquivo);
                validacao = freader.ReadLine();
                bloco_seq = Convert.ToInt32(freader.ReadLine().Trim());
                detalhe_seq = Convert.ToInt32(freader.ReadLine().Trim());
                freader.Close();
            }
            catch
            {
                Log.WriteLine("Erro na leitura do arquivo: " + nome_arquivo);
            }
            
            dest.ws_003_in_pnfse_bloco_seq = bloco_seq;
            dest.ws_003_in_pnfse_det_cod_val = validacao;
            dest.ws_003_in_pnfse_det_seq = detalhe_seq;
            dest.ws_003_in_prest_cnpj = orig.Prestador.CpfCnpj.Item;

            if (envio.Credenciais != null)
            {
                dest.ws_003_in_prest_insc_seq = Convert.ToInt32(envio.Credenciais.Usuario);
                dest.ws_003_in_pnfse_senha = envio.Credenciais.Senha;
            }

            return dest;
        }

        /// <summary>
        /// Reads the nine-line file GravaArquivoNota wrote for this CNPJ and NFS-e number, and
        /// builds the cancellation record from it and from the request.
        /// </summary>
        public nfse_cancelar.sdt_ws_002_in_canc_nfse_x_pnfse ConverteCancelarNfseEnvio(CancelarNfseEnvio orig, BeltaroCancelarNfseEnvio envio)
        {
            string validacao = "";
            int bloco_seq = 0, detalhe_seq = 0;
            String codEspecie = "";
            String codAtividade = "";
            String intCodValida = "";
            String ano_p_a = "";
            String mes_p_a = "";

            // numeroNota is used both in the file name and, below, as Int64 for the request, so it
            // must be numeric text.
            string numeroNota = Funcoes.FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.ToString().Trim());
            string nome_arquivo = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "." + numeroNota;

            try
            {
            StreamReader freader = new StreamReader("lotes\\" + nome_arquivo);
            validacao = freader.ReadLine();
            bloco_seq = Convert.ToInt32(freader.ReadLine().Trim());
            detalhe_seq = Convert.ToInt32(freader.ReadLine().Trim());
            // The fourth line, the NFS-e number, is skipped; the number sent comes from the
            // request.
            freader.ReadLine();

            codEspecie = freader.ReadLine();
            codAtividade = freader.ReadLine();
            intCodValida = freader.ReadLine();
            mes_p_a = freader.ReadLine();
            // Only the year line is trimmed while reading, so a file with fewer than nine lines
            // ends in a NullReferenceException here, which the catch turns into IOException.
            ano_p_a = freader.ReadLine().Trim();

            freader.Close();



            }
            catch (Exception e)
            {
                Log.WriteLine("Erro na leitura do arquivo: " + nome_arquivo);
                // The IOException type lets BeltaroCancelarNfse answer a read failure without
                // calling the service; the original exception is kept as the inner exception.
                throw new IOException("Erro na leitura do arquivo lotes\\" + nome_arquivo + ": " + e.Message, e);
            }
            nfse_cancelar.sdt_ws_002_in_canc_nfse_x_pnfse dest = new nfse_cancelar.sdt_ws_002_in_canc_nfse_x_pnfse();

            // This field gets the first file line now and is reassigned further down with the
            // seventh line, the code the service returned at emission. The later value is what
            // gets sent.
            dest.ws_002_in_nfse_codigo_validacao = validacao;
            dest.ws_002_in_nfse_numero = Convert.ToInt64(numeroNota);

            if (envio.Ambiente.Equals("p"))
                dest.ws_002_in_opcao_execucao = "D";
            else
                dest.ws_002_in_opcao_execucao = "T";
            

            dest.ws_002_in_pnfse_bloco_seq = bloco_seq;
            dest.ws_002_in_pnfse_det_cod_val = validacao;
            dest.ws_002_in_pnfse_det_seq = detalhe_seq;
            dest.ws_002_in_prest_cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // A missing or short file has already stopped the cancellation above, before any web
            // call.
            dest.ws_002_in_nfse_codigo_especie = Convert.ToInt16(codEspecie);
            // Species and activity are Int16, the month is SByte and the year is Int16. An empty
            // or out-of-range line throws FormatException or OverflowException.
            dest.ws_002_in_nfse_cod_atividade = Convert.ToInt16(codAtividade);
            dest.ws_002_in_nfse_codigo_validacao = intCodValida;
            dest.ws_002_in_nfse_mes_p_a = Convert.ToSByte(mes_p_a.Trim());
            dest.ws_002_in_nfse_ano_p_a = Convert.ToInt16(ano_p_a.Trim());
            
            

            if (envio.Credenciais != null)
            {
                dest.ws_002_in_prest_insc_seq = Convert.ToInt32(envio.Credenciais.Usuario);
                dest.ws_002_in_pnfse_senha = envio.Credenciais.Senha;
            }

            return dest;
        }
        #endregion

        #region Converte Valores para Números

        /// <summary>
        /// The result depends on the current culture. Under a culture with "." for groups and ","
        /// for decimals, 1234.5 gives "1.234,50", then "1234,50", then "1234.50". Under a culture
        /// with "," for groups the two replacements produce a different string.
        /// </summary>
        public string FormataValor(decimal valor)
        {
            string retorno = valor.ToString("N2").Replace(".", "").Replace(",", ".");
            return retorno;
        }

        #endregion

        #region Funções Auxiliares

        /// <summary>
        /// Builds the confirmation from the request, not from the reply. The document number always
        /// goes inside a Cnpj tag, the cancellation code is fixed at 2, and DataHora is the local
        /// clock in yyyy-MM-ddTHH:mm:ss. xmlns="" takes this element out of the enclosing default
        /// namespace.
        /// </summary>
        public static string MontaRetCancelamento(nfse_cancelar.sdt_ws_002_out_canc_nfse_x_pnfse respostaPlugin, BeltaroCancelarNfseEnvio envio)
        {
            DateTime data = DateTime.Now;
            string resposta = "<RetCancelamento xmlns=\"\"><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + Funcoes.FunGenericas.retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero) + "</Numero><CpfCnpj><Cnpj>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + data.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
            return resposta;
        }


        /// <summary>
        /// The reply's emission time is reused as the NFS-e date, the RPS date and Competencia. The
        /// RPS number and series are the detail and block from the request, so they show 0 when the
        /// lotes lookup failed. Tipo, Status, OptanteSimplesNacional and IncentivoFiscal are fixed.
        /// </summary>
        public string MontaCompNfse(nfse_consulta.sdt_ws_003_out_cons_nfse_x_pnfse respostaPlugin, nfse_consulta.sdt_ws_003_in_cons_nfse_x_pnfse envioPlugin)
        {
            string data = ConverteDataHora(respostaPlugin.ws_003_out_nfse_data_hora);
            string retorno =
                "<CompNfse><Nfse><InfNfse><Numero>" +
                respostaPlugin.ws_003_out_nfse_numero +
                "</Numero><CodigoVerificacao>" + 
                respostaPlugin.ws_003_out_nfse_codigo_validacao +
                "</CodigoVerificacao><DataEmissao>" +
                data +
                "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + 
                envioPlugin.ws_003_in_pnfse_det_seq + "</Numero><Serie>" + 
                envioPlugin.ws_003_in_pnfse_bloco_seq + "</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + 
                data + "</DataEmissao> <Status>1</Status></Rps><Competencia>" + 
                data + "</Competencia><OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
            return retorno;
            
        }

        //retorna o protocolo para ser usado na função beltaroConsultarLoteRps do SIAPPA
        //No siappa o protocolo é montado pelo seguinte padrão
        // <Serie do RPS>.Numero do RPS>.<codigo_validacao>

        public void retDadosBloco(string protocolo, ref int bloco_seq, ref int detalhe_seq, ref string validacao)
        {
            //faz um split do protocolo, dividindo em pc de 3 pes 
            string[] myArray = protocolo.Split('.');
            //verifica se existe um array para protocolo, se exister irá usar a 1ª parte (.myarray[0])
            if (myArray[0] != null)
                bloco_seq = Convert.ToInt32(myArray[0].Trim());
            //verifica se existe um array para protocolo, se exister irá usar a 2ª parte (.myarray[1])
            if (myArray[1] != null)
                detalhe_seq = Convert.ToInt32(myArray[1].Trim());
            //verifica se existe um array para protocolo, se exister irá usar a 3ª parte (.myarray[2])
            if (myArray[2] != null)
                validacao = myArray[2].Trim();
        }

        //converte a data que no siappa é retornada no padrão brasileiro para o padrão ISO
        public string ConverteDataHora(string data)
        {
            // Parsing uses the current culture, so day-first text such as dd/MM/yyyy HH:mm:ss is
            // read correctly only under a day-first culture. The output is always
            // yyyy-MM-ddTHH:mm:ss in 24-hour time, and unparseable or null text throws.
            return Convert.ToDateTime(data).ToString("yyyy-MM-ddTHH:mm:ss");
        }

        //Como o siappa requer o código de validação na hora do envio do lote, buscamos no arquivo da proxima NF que o prestador irá gerar
        public bool Busca_CodValidacao(string serieEnvioDMS,string numeroRps,string cnpj,
            ref string Pre_NFS_E_Det_Cod_Validacao,ref string cab_Bloco_Pre_NFS_e,ref string msgRetorno)
        {
            // Returns true only when the RPS is listed and has a code, filling the code and block
            // header. On false, msgRetorno is a complete EnviarLoteRpsResposta error document, and
            // the validation code is left unchanged.
            Log.WriteLine("Serie:" + serieEnvioDMS + "  CNPJ:" + cnpj);
            string arquivo = "";
            // Example: CNPJ 111 and series "12" give 111_00000012_Pre_NFS_e.xml, looked up in the
            // current directory.
            arquivo = cnpj + "_" + serieEnvioDMS.Trim().PadLeft(8, '0') + "_Pre_NFS_e.xml";
            try
            {
                // A missing file surfaces here as FileNotFoundException and reaches its own catch,
                // with an answer telling the user to fetch the file.
                System.IO.StreamReader freader = new System.IO.StreamReader(arquivo);
                string dados_chave = freader.ReadLine();
                freader.Close();
                Log.WriteLine("Achei arquivo: " + arquivo + "!");
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, loading fetches no external DTDs or entities.
                xDoc.XmlResolver = null;
                xDoc.Load(arquivo);
                Log.WriteLine("XML:" + xDoc.InnerXml);


                //Nesse método buscamos o código da próxima nota a ser emitida
                string RPS_inicial = "";
                string RPS_final = "";

                // The "*" namespace matches the local name in any namespace. If there is no header
                // element, the block is "", which later fails the Int32 conversion in
                // ConverteEnviarLoteRpsEnvio.
                XmlNodeList blocoPreNfse = xDoc.GetElementsByTagName("Cab_Bloco_Pre_NFS_e", "*");
                if (blocoPreNfse != null && blocoPreNfse.Count > 0)
                {
                    Log.WriteLine("cab_Bloco_Pre_NFS_e:" + blocoPreNfse[0].InnerText.Trim());
                    cab_Bloco_Pre_NFS_e = blocoPreNfse[0].InnerText.Trim();
                }
                else
                    cab_Bloco_Pre_NFS_e = "";

                // Each Reg_Detalhe must start with the RPS number as its first child. The code
                // element is searched among the following siblings of that number element.
                XmlNodeList reg_detalhe = xDoc.GetElementsByTagName("Reg_Detalhe", "*");
                foreach (XmlNode node in reg_detalhe)
                {
                    XmlNode subnode = node.FirstChild;
                    // The first record's number is kept for the error hint.
                    if (RPS_inicial.Equals(""))
                        RPS_inicial = subnode.InnerText.Trim();

                    // The comparison is exact text after trimming, so a file entry "007" does not
                    // match the "7" passed by the caller.
                    if (subnode.InnerText.Trim().Equals(numeroRps.Trim()))
                    {
                        subnode = subnode.NextSibling;
                        while (subnode != null)
                        {
                            if (subnode.LocalName.Equals("Pre_NFS_E_Det_Cod_Validacao"))
                            {
                                Pre_NFS_E_Det_Cod_Validacao = subnode.InnerText;
                                Log.WriteLine("Pre_NFS_E_Det_Cod_Validacao:" + Pre_NFS_E_Det_Cod_Validacao);
                                return true;
                            }
                            subnode = subnode.NextSibling;
                        }
                        // The thrown XmlException is caught below and answered with its message.
                        throw new XmlException("RPS [ " + numeroRps + " ] sem Pre_NFS_E_Det_Cod_Validacao");
                    }
                    // Updated on every non-matching record, so after the loop this is the last
                    // record's number. With no records, both hint numbers are empty.
                    RPS_final = subnode.InnerText.Trim();
                }

                msgRetorno =
                    "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Número do RPS [ "
                    + numeroRps + " ] não encotrando no arquivo [ " + arquivo
                    + " ] da pasta 'bin' do integrador!</Mensagem><Correcao>Enviar um RPS existente no período de ( " + RPS_inicial + " a " + RPS_final
                    + " ), para que seja possível selecionar o código de validação correto do respectivo RPS</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                return false;
            }
            catch (FileNotFoundException)
            {
                Log.WriteLine("Não achei arquivo: " + arquivo + "!");
                msgRetorno = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>O arquivo [ " + arquivo
                    + " ],  não foi encotrando na pasta 'bin' do integrador!</Mensagem><Correcao>Baixar o arquivo correspondente na prefeitura e colocar o arquivo na pasta bin do integrador</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                return false;
            }
            catch (Exception e)
            {
                // A malformed file or a Reg_Detalhe without the code: the real error is answered.
                Log.WriteLine("Erro na leitura do arquivo: " + arquivo + "! " + e.Message);
                // The exception message is escaped before being placed in the XML answer.
                msgRetorno = "<EnviarLoteRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro na leitura do arquivo [ " + arquivo
                    + " ]: " + SecurityElement.Escape(e.Message) + "</Mensagem><Correcao>Baixar o arquivo correspondente na prefeitura e colocar o arquivo na pasta bin do integrador</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                return false;
            }
        }

        #region Implementação para tratar o cancelamento sendo o integrador responsável por armazenar o codigo de validacao da nota
        /// <summary>
        /// The first write wins: an existing file is never overwritten, so a later emission with
        /// the same key keeps the older code. Paths use a backslash and are relative to the working
        /// directory.
        /// </summary>
        private void GravaArquivo(string dado, string chave)
        {
            //Verifica se o diretorio lotes existe
            if (!System.IO.Directory.Exists("lotes"))
                System.IO.Directory.CreateDirectory("lotes");

            //arquivo somente será criado se o mesmo não existir
            if (!System.IO.File.Exists("lotes\\" + chave))
            {
                System.IO.StreamWriter fwriter = new System.IO.StreamWriter("lotes\\" + chave);
                fwriter.WriteLine(dado);
                fwriter.Close();
            }   
        }

        //Nesse método gravamos todas as informações da nota, pois para o cancelamento da nota, o siappa exige
        //mas informações do que disponiboliza para o envio
        private void GravaArquivoNota(nfse_envio.sdt_ws_001_in_gera_nfse_x_pnfse envioPlugin, nfse_envio.sdt_ws_001_out_gera_nfse_x_pnfse respostaPlugin, string chave)
        {
            //Verifica se o diretorio lotes existe
            if (!System.IO.Directory.Exists("lotes"))
                System.IO.Directory.CreateDirectory("lotes");
            //arquivo somente será criado se o mesmo não existir
            if (!System.IO.File.Exists("lotes\\" + chave))
            {
                // Line order is fixed: code, block, detail, number, species, activity, service
                // code, month, year. ConverteCancelarNfseEnvio reads all nine in this order, and
                // the range query reads the first three.
                System.IO.StreamWriter fwriter = new System.IO.StreamWriter("lotes\\" + chave);
                fwriter.WriteLine(envioPlugin.ws_001_in_pnfse_det_cod_val);
                fwriter.WriteLine(envioPlugin.ws_001_in_pnfse_bloco_seq);
                fwriter.WriteLine(envioPlugin.ws_001_in_pnfse_det_seq);
                fwriter.WriteLine(respostaPlugin.ws_001_out_nfse_numero);
                fwriter.WriteLine(respostaPlugin.ws_001_out_nfse_codigo_especie);
                fwriter.WriteLine(respostaPlugin.ws_001_out_nfse_codigo_atividade);
                fwriter.WriteLine(respostaPlugin.ws_001_out_nfse_codigo_validacao);
                fwriter.WriteLine(respostaPlugin.ws_001_out_nfse_mes_p_a);
                fwriter.WriteLine(respostaPlugin.ws_001_out_nfse_ano_p_a);
                fwriter.Close();
            }
        }

        /// <summary>
        /// Returns the first line of the lotes file, or "" when it cannot be read, so callers
        /// cannot tell a missing file from an empty code.
        /// </summary>
        private string BuscaDado(string chave)
        {
            string retorno = "";
            try
            {
                System.IO.StreamReader freader = new System.IO.StreamReader("lotes\\" + chave);
                retorno = freader.ReadLine();
                freader.Close();
                return retorno;
            }
            catch
            {
                return retorno;
            }
        }
        #endregion
        #endregion
    }
}
