// Web reference to the SIAPPA consult service (aws_consulta_nfse_x_pnfse), SOAP 1.1 document/literal.
namespace plugins.nfse_consulta
{
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "ws_consulta_nfse_x_pnfseSoapBinding", Namespace = "issqnwebev3v2")]
    public partial class ws_consulta_nfse_x_pnfse : SoapHttpClientProtocol
    {
        /// <summary>
        /// Same wrapped binding as the cancel proxy. The return attribute names the element inside
        /// ws_consulta_nfse_x_pnfse.ExecuteResponse that holds the answer.
        /// </summary>
        [SoapDocumentMethod("issqnwebev3v2action/AWS_CONSULTA_NFSE_X_PNFSE.Execute", RequestElementName = "ws_consulta_nfse_x_pnfse.Execute", RequestNamespace = "issqnwebev3v2", ResponseElementName = "ws_consulta_nfse_x_pnfse.ExecuteResponse", ResponseNamespace = "issqnwebev3v2", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Sdt_ws_003_out_cons_nfse_x_pnfse")]
        public sdt_ws_003_out_cons_nfse_x_pnfse Execute(sdt_ws_003_in_cons_nfse_x_pnfse Sdt_ws_003_in_cons_nfse_x_pnfse)
        {
            // The single answer element is results[0], cast to the output type.
            object[] results = this.Invoke("Execute", new object[] { Sdt_ws_003_in_cons_nfse_x_pnfse });
            return ((sdt_ws_003_out_cons_nfse_x_pnfse)(results[0]));
        }
    }

    [XmlType(Namespace = "issqnwebev3v2")]
    public partial class sdt_ws_003_in_cons_nfse_x_pnfse
    {
        /// <summary>
        /// The query has no NFS-e number field: a note is found only by the provider's CNPJ,
        /// inscription sequence and the pre-invoice's bloco, detalhe and validation code.
        /// </summary>
        public string ws_003_in_prest_cnpj;
        public int ws_003_in_prest_insc_seq;
        public string ws_003_in_pnfse_senha;
        public int ws_003_in_pnfse_bloco_seq;
        public int ws_003_in_pnfse_det_seq;
        public string ws_003_in_pnfse_det_cod_val;
    }

    [XmlType(Namespace = "issqnwebev3v2")]
    public partial class sdt_ws_003_out_cons_nfse_x_pnfse
    {
        public string ws_003_out_status_retorno;
        public string ws_003_out_codigo_retorno;
        public string ws_003_out_msg_retorno;
        /// <summary>
        /// When the answer leaves these out, as on a "not found" status, the number stays 0 and the
        /// strings stay null.
        /// </summary>
        public long ws_003_out_nfse_numero;
        public string ws_003_out_nfse_data_hora;
        public string ws_003_out_nfse_codigo_validacao;
    }
}
