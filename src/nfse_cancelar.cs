// Web reference to the SIAPPA cancel service (aws_cancela_nfse_x_pnfse), SOAP 1.1 document/literal.
namespace plugins.nfse_cancelar
{
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "ws_cancela_nfse_x_pnfseSoapBinding", Namespace = "issqnwebev3v2")]
    public partial class ws_cancela_nfse_x_pnfse : SoapHttpClientProtocol
    {
        /// <summary>
        /// Wrapped document/literal: the body is a ws_cancela_nfse_x_pnfse.Execute element in
        /// issqnwebev3v2 holding one Sdt_ws_002_in_canc_nfse_x_pnfse element, and the answer is
        /// read from ws_cancela_nfse_x_pnfse.ExecuteResponse; the first argument is the SOAPAction
        /// header.
        /// </summary>
        [SoapDocumentMethod("issqnwebev3v2action/AWS_CANCELA_NFSE_X_PNFSE.Execute", RequestElementName = "ws_cancela_nfse_x_pnfse.Execute", RequestNamespace = "issqnwebev3v2", ResponseElementName = "ws_cancela_nfse_x_pnfse.ExecuteResponse", ResponseNamespace = "issqnwebev3v2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Sdt_ws_002_out_canc_nfse_x_pnfse")]
        public sdt_ws_002_out_canc_nfse_x_pnfse Execute(sdt_ws_002_in_canc_nfse_x_pnfse Sdt_ws_002_in_canc_nfse_x_pnfse)
        {
            // Invoke finds the attributes above by the name "Execute", serializes the argument,
            // posts it to the proxy's Url and deserializes the answer; a SOAP fault surfaces as
            // SoapException and an HTTP error as WebException.
            object[] results = this.Invoke("Execute", new object[] { Sdt_ws_002_in_canc_nfse_x_pnfse });
            return ((sdt_ws_002_out_canc_nfse_x_pnfse)(results[0]));
        }
    }

    [XmlType(Namespace = "issqnwebev3v2")]
    public partial class sdt_ws_002_in_canc_nfse_x_pnfse
    {
        /// <summary>
        /// Each field becomes an element of the same name, in declaration order. Null strings are
        /// left out, but the int, long, short and sbyte fields are always written, as 0 when unset.
        /// </summary>
        public string ws_002_in_opcao_execucao;
        public string ws_002_in_prest_cnpj;
        public int ws_002_in_prest_insc_seq;
        public string ws_002_in_pnfse_senha;
        public int ws_002_in_pnfse_bloco_seq;
        public int ws_002_in_pnfse_det_seq;
        public string ws_002_in_pnfse_det_cod_val;
        public long ws_002_in_nfse_numero;
        public string ws_002_in_nfse_codigo_validacao;
        public short ws_002_in_nfse_codigo_especie;
        public short ws_002_in_nfse_cod_atividade;
        /// <summary>
        /// sbyte holds the month, so values above 127 need an explicit cast, which wraps.
        /// </summary>
        public sbyte ws_002_in_nfse_mes_p_a;
        public short ws_002_in_nfse_ano_p_a;
    }

    [XmlType(Namespace = "issqnwebev3v2")]
    public partial class sdt_ws_002_out_canc_nfse_x_pnfse
    {
        /// <summary>
        /// Status, code and message are strings, so callers compare text; an element missing from
        /// the answer leaves its field null.
        /// </summary>
        public string ws_002_out_status_retorno;
        public string ws_002_out_codigo_retorno;
        public string ws_002_out_msg_retorno;
    }
}
