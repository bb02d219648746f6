namespace QuaviVan.wcfHTMLSpooler {
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wcfHTMLSpooler.IHTMLSpooler")]
    public interface IHTMLSpooler {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/AddItem", ReplyAction="http://tempuri.org/IHTMLSpooler/AddItemResponse")]
        void AddItem(System.Guid callerID, string URL, string outputFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/AddItem", ReplyAction="http://tempuri.org/IHTMLSpooler/AddItemResponse")]
        System.Threading.Tasks.Task AddItemAsync(System.Guid callerID, string URL, string outputFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/GetWaitingCount", ReplyAction="http://tempuri.org/IHTMLSpooler/GetWaitingCountResponse")]
        int GetWaitingCount(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/GetWaitingCount", ReplyAction="http://tempuri.org/IHTMLSpooler/GetWaitingCountResponse")]
        System.Threading.Tasks.Task<int> GetWaitingCountAsync(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/GetReadyItems", ReplyAction="http://tempuri.org/IHTMLSpooler/GetReadyItemsResponse")]
        string[] GetReadyItems(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/GetReadyItems", ReplyAction="http://tempuri.org/IHTMLSpooler/GetReadyItemsResponse")]
        System.Threading.Tasks.Task<string[]> GetReadyItemsAsync(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/DeleteItem", ReplyAction="http://tempuri.org/IHTMLSpooler/DeleteItemResponse")]
        void DeleteItem(System.Guid callerID, string sFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IHTMLSpooler/DeleteItem", ReplyAction="http://tempuri.org/IHTMLSpooler/DeleteItemResponse")]
        System.Threading.Tasks.Task DeleteItemAsync(System.Guid callerID, string sFileName);
    }
}
