namespace NetID.advservice {
    using System;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="adserviceSoap", Namespace="http://adservice.example/clip/adservice")]
    public class adservice : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public adservice() {
            string urlSetting = System.Configuration.ConfigurationManager.AppSettings["NetID.advservice.adservice"];
            if ((urlSetting != null)) {
                this.Url = urlSetting;
            }
            else {
                this.Url = "http://netid.example/adv/adservice.asmx";
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://adservice.example/clip/adservice/HelloWorld", RequestNamespace="http://adservice.example/clip/adservice", ResponseNamespace="http://adservice.example/clip/adservice", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("HelloWorldResult")]
        public string HelloWorld() {
            object[] results = this.Invoke("HelloWorld", new object[0]);
            return ((string)(results[0]));
        }
        
        public System.IAsyncResult BeginHelloWorld(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("HelloWorld", new object[0], callback, asyncState);
        }
        
        public string EndHelloWorld(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://adservice.example/clip/adservice/CheckError", RequestNamespace="http://adservice.example/clip/adservice", ResponseNamespace="http://adservice.example/clip/adservice", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool CheckError(string id, string ver) {
            object[] results = this.Invoke("CheckError", new object[] {
                        id,
                        ver});
            return ((bool)(results[0]));
        }
        
        public System.IAsyncResult BeginCheckError(string id, string ver, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CheckError", new object[] {
                        id,
                        ver}, callback, asyncState);
        }
        
        public bool EndCheckError(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://adservice.example/clip/adservice/CheckAdv", RequestNamespace="http://adservice.example/clip/adservice", ResponseNamespace="http://adservice.example/clip/adservice", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public AdvStorage[] CheckAdv(string language, System.DateTime time, string cardid) {
            object[] results = this.Invoke("CheckAdv", new object[] {
                        language,
                        time,
                        cardid});
            return ((AdvStorage[])(results[0]));
        }
        
        public System.IAsyncResult BeginCheckAdv(string language, System.DateTime time, string cardid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CheckAdv", new object[] {
                        language,
                        time,
                        cardid}, callback, asyncState);
        }
        
        public AdvStorage[] EndCheckAdv(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((AdvStorage[])(results[0]));
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://adservice.example/clip/adservice")]
    public class AdvStorage {
        
        public int fieldid;
        
        public int filesize;
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] data;
        
        public System.DateTime startingtime;
        
        public int period;
    }
}
