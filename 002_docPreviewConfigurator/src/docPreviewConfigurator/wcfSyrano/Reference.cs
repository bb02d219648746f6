namespace docPreviewConfigurator.wcfSyrano {
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wcfSyrano.IwcfConverterListener")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IwcfConverterListener {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/ConvertItem", ReplyAction="http://tempuri.org/IwcfConverterListener/ConvertItemResponse")]
        void ConvertItem(string callerID, string inputPDF, string friendlyNameForLog, string outPath, bool highPriority);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/ConvertItemExtended", ReplyAction="http://tempuri.org/IwcfConverterListener/ConvertItemExtendedResponse")]
        void ConvertItemExtended(string callerID, string inputPDF, string friendlyNameForLog, string outPath, bool highPriority, string resultType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/ReadyItems", ReplyAction="http://tempuri.org/IwcfConverterListener/ReadyItemsResponse")]
        docPreviewConfigurator.wcfSyrano.CompletedItem[] ReadyItems(string callerID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IwcfConverterListener/NextReadyItem", ReplyAction="http://tempuri.org/IwcfConverterListener/NextReadyItemResponse")]
        docPreviewConfigurator.wcfSyrano.CompletedItem NextReadyItem(string callerID);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="CompletedItem", Namespace="http://schemas.datacontract.org/2004/07/SyranoPDFConverter")]
    public class CompletedItem : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CallerIDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ConvertStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DestinationPathField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FriendlyNameForLogField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] GeneratedImagesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string OriginPathField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CallerID {
            get {
                return this.CallerIDField;
            }
            set {
                if ((object.ReferenceEquals(this.CallerIDField, value) != true)) {
                    this.CallerIDField = value;
                    this.RaisePropertyChanged("CallerID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ConvertStatus {
            get {
                return this.ConvertStatusField;
            }
            set {
                if ((this.ConvertStatusField.Equals(value) != true)) {
                    this.ConvertStatusField = value;
                    this.RaisePropertyChanged("ConvertStatus");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DestinationPath {
            get {
                return this.DestinationPathField;
            }
            set {
                if ((object.ReferenceEquals(this.DestinationPathField, value) != true)) {
                    this.DestinationPathField = value;
                    this.RaisePropertyChanged("DestinationPath");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FriendlyNameForLog {
            get {
                return this.FriendlyNameForLogField;
            }
            set {
                if ((object.ReferenceEquals(this.FriendlyNameForLogField, value) != true)) {
                    this.FriendlyNameForLogField = value;
                    this.RaisePropertyChanged("FriendlyNameForLog");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] GeneratedImages {
            get {
                return this.GeneratedImagesField;
            }
            set {
                if ((object.ReferenceEquals(this.GeneratedImagesField, value) != true)) {
                    this.GeneratedImagesField = value;
                    this.RaisePropertyChanged("GeneratedImages");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OriginPath {
            get {
                return this.OriginPathField;
            }
            set {
                if ((object.ReferenceEquals(this.OriginPathField, value) != true)) {
                    this.OriginPathField = value;
                    this.RaisePropertyChanged("OriginPath");
                }
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class IwcfConverterListenerClient : System.ServiceModel.ClientBase<docPreviewConfigurator.wcfSyrano.IwcfConverterListener>, docPreviewConfigurator.wcfSyrano.IwcfConverterListener {
        
        public IwcfConverterListenerClient() {
        }
        
        public IwcfConverterListenerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public IwcfConverterListenerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public IwcfConverterListenerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public IwcfConverterListenerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void ConvertItem(string callerID, string inputPDF, string friendlyNameForLog, string outPath, bool highPriority) {
            base.Channel.ConvertItem(callerID, inputPDF, friendlyNameForLog, outPath, highPriority);
        }
        
        public void ConvertItemExtended(string callerID, string inputPDF, string friendlyNameForLog, string outPath, bool highPriority, string resultType) {
            base.Channel.ConvertItemExtended(callerID, inputPDF, friendlyNameForLog, outPath, highPriority, resultType);
        }
        
        public docPreviewConfigurator.wcfSyrano.CompletedItem[] ReadyItems(string callerID) {
            return base.Channel.ReadyItems(callerID);
        }
        
        public docPreviewConfigurator.wcfSyrano.CompletedItem NextReadyItem(string callerID) {
            return base.Channel.NextReadyItem(callerID);
        }
    }
}
