/*
 * SOAP client proxy for the IMKeyDelivery web service; IMKeyDeliverySuccess creates it, may point
 * Url elsewhere and calls InstallResult, which Invoke sends as a document-literal wrapped SOAP
 * request.
 */
namespace EvmeriaIMInstallerLte.IMKeyDeliveryAWS {
    using System.Web.Services;
    using System.Web.Services.Protocols;

    /// <summary>
    /// SOAP proxy of the IMKeyDelivery web service, which records each install's result.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name="IMKeyDeliveryServiceSoap", Namespace="http://tempuri.org/")]
    public partial class IMKeyDeliveryService : SoapHttpClientProtocol {

        public IMKeyDeliveryService() {
            // The default endpoint comes from the application's settings; callers may replace Url
            // before calling.
            this.Url = global::BradaVel.Properties.Settings.Default.EvmeriaIMInstallerLte_IMKeyDeliveryAWS_IMKeyDeliveryService;
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/InstallResult", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        public bool InstallResult(string natCode, int clinSysID, string installerVersion, string message, bool result) {
            // Arguments are sent in this order, matching the SOAP operation's parameters.
            object[] results = this.Invoke("InstallResult", new object[] {
                        natCode,
                        clinSysID,
                        installerVersion,
                        message,
                        result});
            // The service's single return value is its bool answer, true when it accepted the
            // report.
            return ((bool)(results[0]));
        }
    }
}
