namespace QuaviVan.wcfHTMLSpooler {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Item", Namespace="https://wHTMLSpooler.lorlevo.de")]
    [System.SerializableAttribute()]
    public partial class Item : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime endDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string errorMessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string resultStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string resultURLField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string sFileNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime startDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string statusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string urlField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.DateTime endDate {
            get {
                return this.endDateField;
            }
            set {
                this.endDateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string errorMessage {
            get {
                return this.errorMessageField;
            }
            set {
                this.errorMessageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string resultStatus {
            get {
                return this.resultStatusField;
            }
            set {
                this.resultStatusField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string resultURL {
            get {
                return this.resultURLField;
            }
            set {
                this.resultURLField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string sFileName {
            get {
                return this.sFileNameField;
            }
            set {
                this.sFileNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.DateTime startDate {
            get {
                return this.startDateField;
            }
            set {
                this.startDateField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string status {
            get {
                return this.statusField;
            }
            set {
                this.statusField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string url {
            get {
                return this.urlField;
            }
            set {
                this.urlField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Items", Namespace="https://wHTMLSpooler.lorlevo.de")]
    [System.SerializableAttribute()]
    public partial class Items : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime dtCreatedField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private QuaviVan.wcfHTMLSpooler.Item[] itemField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.DateTime dtCreated {
            get {
                return this.dtCreatedField;
            }
            set {
                this.dtCreatedField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public QuaviVan.wcfHTMLSpooler.Item[] item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wcfHTMLSpooler.IHTMLSpooler")]
    public interface IHTMLSpooler
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/AddItem", ReplyAction="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/AddItemResponse")]
        void AddItem(System.Guid callerID, string URL, string outputFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/AddItem", ReplyAction="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/AddItemResponse")]
        System.Threading.Tasks.Task AddItemAsync(System.Guid callerID, string URL, string outputFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/GetWaitingCount", ReplyAction="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/GetWaitingCountResponse")]
        int GetWaitingCount(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/GetWaitingCount", ReplyAction="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/GetWaitingCountResponse")]
        System.Threading.Tasks.Task<int> GetWaitingCountAsync(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/GetReadyItems", ReplyAction="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/GetReadyItemsResponse")]
        string[] GetReadyItems(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/GetReadyItems", ReplyAction="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/GetReadyItemsResponse")]
        System.Threading.Tasks.Task<string[]> GetReadyItemsAsync(System.Guid callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/DeleteItem", ReplyAction="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/DeleteItemResponse")]
        void DeleteItem(System.Guid callerID, string sFileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/DeleteItem", ReplyAction="https://wHTMLSpooler.lorlevo.de/IHTMLSpooler/DeleteItemResponse")]
        System.Threading.Tasks.Task DeleteItemAsync(System.Guid callerID, string sFileName);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IHTMLSpoolerChannel : IHTMLSpooler, System.ServiceModel.IClientChannel {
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
