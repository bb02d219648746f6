namespace docPreviewConfigurator.wcfSpooler {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wcfSpooler.IHTMLSpooler")]
    public interface IHTMLSpooler {
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:IHTMLSpooler/AddItem", ReplyAction="urn:IHTMLSpooler/AddItemResponse")]
        void AddItem(System.Guid callerID, string URL, string outputFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:IHTMLSpooler/AddItem", ReplyAction="urn:IHTMLSpooler/AddItemResponse")]
        System.Threading.Tasks.Task AddItemAsync(System.Guid callerID, string URL, string outputFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:IHTMLSpooler/GetWaitingCount", ReplyAction="urn:IHTMLSpooler/GetWaitingCountResponse")]
        int GetWaitingCount(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:IHTMLSpooler/GetWaitingCount", ReplyAction="urn:IHTMLSpooler/GetWaitingCountResponse")]
        System.Threading.Tasks.Task<int> GetWaitingCountAsync(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:IHTMLSpooler/GetReadyItems", ReplyAction="urn:IHTMLSpooler/GetReadyItemsResponse")]
        string[] GetReadyItems(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:IHTMLSpooler/GetReadyItems", ReplyAction="urn:IHTMLSpooler/GetReadyItemsResponse")]
        System.Threading.Tasks.Task<string[]> GetReadyItemsAsync(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:IHTMLSpooler/DeleteItem", ReplyAction="urn:IHTMLSpooler/DeleteItemResponse")]
        void DeleteItem(System.Guid callerID, string sFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:IHTMLSpooler/DeleteItem", ReplyAction="urn:IHTMLSpooler/DeleteItemResponse")]
        System.Threading.Tasks.Task DeleteItemAsync(System.Guid callerID, string sFileName);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class HTMLSpoolerClient : System.ServiceModel.ClientBase<IHTMLSpooler>, IHTMLSpooler {
        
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
        
        public System.Threading.Tasks.Task AddItemAsync(System.Guid callerID, string URL, string outputFileName) {
            return base.Channel.AddItemAsync(callerID, URL, outputFileName);
        }
        
        public int GetWaitingCount(System.Guid callerID) {
            return base.Channel.GetWaitingCount(callerID);
        }
        
        public System.Threading.Tasks.Task<int> GetWaitingCountAsync(System.Guid callerID) {
            return base.Channel.GetWaitingCountAsync(callerID);
        }
        
        public string[] GetReadyItems(System.Guid callerID) {
            return base.Channel.GetReadyItems(callerID);
        }
        
        public System.Threading.Tasks.Task<string[]> GetReadyItemsAsync(System.Guid callerID) {
            return base.Channel.GetReadyItemsAsync(callerID);
        }
        
        public void DeleteItem(System.Guid callerID, string sFileName) {
            base.Channel.DeleteItem(callerID, sFileName);
        }
        
        public System.Threading.Tasks.Task DeleteItemAsync(System.Guid callerID, string sFileName) {
            return base.Channel.DeleteItemAsync(callerID, sFileName);
        }
    }
}
