namespace QuaviVan.wcfHTML {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wcfHTML.IHTMLSpooler")]
    public interface IHTMLSpooler {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/AddItem", ReplyAction="http://tempuri.org/IHTMLSpooler/AddItemResponse")]
        void AddItem(System.Guid callerID, string URL, string outputFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/GetWaitingCount", ReplyAction="http://tempuri.org/IHTMLSpooler/GetWaitingCountResponse")]
        int GetWaitingCount(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/GetReadyItems", ReplyAction="http://tempuri.org/IHTMLSpooler/GetReadyItemsResponse")]
        string[] GetReadyItems(System.Guid callerID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/DeleteItem", ReplyAction="http://tempuri.org/IHTMLSpooler/DeleteItemResponse")]
        void DeleteItem(System.Guid callerID, string sFullFileName);
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class HTMLSpoolerClient : System.ServiceModel.ClientBase<IHTMLSpooler>, IHTMLSpooler {
        
        public HTMLSpoolerClient() {
        }
        
        public HTMLSpoolerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public HTMLSpoolerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public HTMLSpoolerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public HTMLSpoolerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void AddItem(System.Guid callerID, string URL, string outputFileName) {
            base.Channel.AddItem(callerID, URL, outputFileName);
        }
        
        public int GetWaitingCount(System.Guid callerID) {
            return base.Channel.GetWaitingCount(callerID);
        }
        
        public string[] GetReadyItems(System.Guid callerID) {
            return base.Channel.GetReadyItems(callerID);
        }
        
        public void DeleteItem(System.Guid callerID, string sFullFileName) {
            base.Channel.DeleteItem(callerID, sFullFileName);
        }
    }
}

// WCFPDFConverter
namespace QuaviVan.wcfPDFConverter {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wcfPDFConverter.IwcfConverterListener")]
    public interface IwcfConverterListener {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/ConvertItem", ReplyAction="http://tempuri.org/IwcfConverterListener/ConvertItemResponse")]
        void ConvertItem(string callerID, string inputPDF, string friendlyNameForLog, string outPath, bool highPriority);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/ConvertItemExtended", ReplyAction="http://tempuri.org/IwcfConverterListener/ConvertItemExtendedResponse")]
        void ConvertItemExtended(string callerID, string inputPDF, string friendlyNameForLog, string outPath, bool highPriority, string resultType, int threadsCount, int pagesCount);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/PauseConversions", ReplyAction="http://tempuri.org/IwcfConverterListener/PauseConversionsResponse")]
        void PauseConversions();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/ResumeConversions", ReplyAction="http://tempuri.org/IwcfConverterListener/ResumeConversionsResponse")]
        void ResumeConversions();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/ReadyItems", ReplyAction="http://tempuri.org/IwcfConverterListener/ReadyItemsResponse")]
        QuaviVan.wcfPDFConverter.CompletedItem[] ReadyItems(string callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/NextReadyItem", ReplyAction="http://tempuri.org/IwcfConverterListener/NextReadyItemResponse")]
        QuaviVan.wcfPDFConverter.CompletedItem NextReadyItem(string callerID);
    }
}
