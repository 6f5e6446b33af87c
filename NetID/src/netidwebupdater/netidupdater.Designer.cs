namespace NetID.netidwebupdater {
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="NetIDUpdaterSoap", Namespace="http://netidupdater.example/update")]
    public class NetIDUpdater : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public NetIDUpdater() {
            string urlSetting = System.Configuration.ConfigurationManager.AppSettings["NetID.netidwebupdater.NetIDUpdater"];
            if ((urlSetting != null)) {
                this.Url = urlSetting;
            }
            else {
                this.Url = "http://netid.example/update/netidupdater.asmx";
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://netidupdater.example/update/CheckUpdateAvailable", RequestNamespace="http://netidupdater.example/update", ResponseNamespace="http://netidupdater.example/update", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckUpdateAvailable(int version) {
            object[] results = this.Invoke("CheckUpdateAvailable", new object[] {
                        version});
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://netidupdater.example/update/GetUpdate", RequestNamespace="http://netidupdater.example/update", ResponseNamespace="http://netidupdater.example/update", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetUpdate(int version) {
            object[] results = this.Invoke("GetUpdate", new object[] {
                        version});
            return ((byte[])(results[0]));
        }
    }
}
