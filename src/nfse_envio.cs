// Web reference to the SIAPPA issue service (aws_gera_nfse_x_pnfse), SOAP 1.1 document/literal.
namespace plugins.nfse_envio
{
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "ws_gera_nfse_x_pnfseSoapBinding", Namespace = "issqnwebev3v2")]
    public partial class ws_gera_nfse_x_pnfse : SoapHttpClientProtocol
    {
        /// <summary>
        /// Same wrapped document/literal binding as the cancel and consult proxies, for the issue
        /// operation; the proxy's Url property decides which server receives the call.
        /// </summary>
        [SoapDocumentMethod("issqnwebev3v2action/AWS_GERA_NFSE_X_PNFSE.Execute", RequestElementName = "ws_gera_nfse_x_pnfse.Execute", RequestNamespace = "issqnwebev3v2", ResponseElementName = "ws_gera_nfse_x_pnfse.ExecuteResponse", ResponseNamespace = "issqnwebev3v2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Sdt_ws_001_out_gera_nfse_x_pnfse")]
        public sdt_ws_001_out_gera_nfse_x_pnfse Execute(sdt_ws_001_in_gera_nfse_x_pnfse Sdt_ws_001_in_gera_nfse_x_pnfse)
        {
            // The request carries every field below, with value-type fields sent as 0 when the
            // caller leaves them unset.
            object[] results = this.Invoke("Execute", new object[] { Sdt_ws_001_in_gera_nfse_x_pnfse });
            return ((sdt_ws_001_out_gera_nfse_x_pnfse)(results[0]));
        }
    }

    [XmlType(Namespace = "issqnwebev3v2")]
    public partial class sdt_ws_001_in_gera_nfse_x_pnfse
    {
        public string ws_001_in_opcao_execucao;
        public string ws_001_in_prest_cnpj;
        /// <summary>
        /// long here, while the cancel and consult requests declare the same inscription sequence
        /// as int.
        /// </summary>
        public long ws_001_in_prest_insc_seq;
        public string ws_001_in_pnfse_senha;
        public int ws_001_in_pnfse_bloco_seq;
        public int ws_001_in_pnfse_det_seq;
        public string ws_001_in_pnfse_det_cod_val;
        public string ws_001_in_nfse_desc_detalhada;
        public string ws_001_in_nfse_desc_resumida;
        public string ws_001_in_tom_nat;
        public string ws_001_in_tom_cpf_cnpj;
        public string ws_001_in_tom_nome_rso;
        public string ws_001_in_tom_end_log_tip;
        public string ws_001_in_tom_end_log_des;
        public string ws_001_in_tom_end_nro;
        public string ws_001_in_tom_end_compl;
        public string ws_001_in_tom_end_bairro;
        public string ws_001_in_tom_end_cidade;
        public string ws_001_in_tom_end_uf;
        public string ws_001_in_tom_end_cep;
        public string ws_001_in_tom_e_mail;
        /// <summary>
        /// int, so it is always sent, as 0 when unset.
        /// </summary>
        public int ws_001_in_nfse_cod_atividade;
        /// <summary>
        /// double rather than decimal: XmlSerializer writes it in invariant form with a dot,
        /// whatever the thread culture, but digits past about 15 significant ones are lost when a
        /// decimal amount is converted.
        /// </summary>
        public double ws_001_in_nfse_valor_bruto;
        public string ws_001_in_nfse_local_retencao;
        /// <summary>
        /// Same double handling as the gross value, e.g. a rate of 2.5 is written as 2.5 even under
        /// pt-BR.
        /// </summary>
        public double ws_001_in_nfse_aliquota_aplicada;
        public string ws_001_in_nfse_opcao_envio_e_mail;
    }

    [XmlType(Namespace = "issqnwebev3v2")]
    public partial class sdt_ws_001_out_gera_nfse_x_pnfse
    {
        /// <summary>
        /// Status, code and message arrive first; the fields after them are filled only when the
        /// answer includes them, otherwise 0 or null.
        /// </summary>
        public string ws_001_out_status_retorno;
        public string ws_001_out_codigo_retorno;
        public string ws_001_out_msg_retorno;
        /// <summary>
        /// The number, date-time string and validation code match the consult output's fields; the
        /// four after them appear only in this answer.
        /// </summary>
        public long ws_001_out_nfse_numero;
        public string ws_001_out_nfse_data_hora;
        public string ws_001_out_nfse_codigo_validacao;
        public short ws_001_out_nfse_codigo_especie;
        public short ws_001_out_nfse_codigo_atividade;
        /// <summary>
        /// sbyte month, as in the cancel request, so it can be passed on without a cast.
        /// </summary>
        public sbyte ws_001_out_nfse_mes_p_a;
        public short ws_001_out_nfse_ano_p_a;
    }
}
