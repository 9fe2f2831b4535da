namespace BravaLor.Datasources.PerfectViewOnline.nl.perfectview.api {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="PerfectViewSoap", Namespace="http://api.perfectview.nl/")]
    public partial class PerfectView : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public PerfectView() {
            this.Url = "https://api.perfectview.nl/";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://api.perfectview.nl/RelationGetTelephoneBook_V2", RequestNamespace="http://api.perfectview.nl/", ResponseNamespace="http://api.perfectview.nl/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RelationGetTelephoneBookResult RelationGetTelephoneBook_V2(ApiCredentials credentials, short page, short limit) {
            object[] results = this.Invoke("RelationGetTelephoneBook_V2", new object[] {
                        credentials,
                        page,
                        limit});
            return ((RelationGetTelephoneBookResult)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://api.perfectview.nl/EntityTypeGet", RequestNamespace="http://api.perfectview.nl/", ResponseNamespace="http://api.perfectview.nl/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public EntityTypeGetResult EntityTypeGet(ApiCredentials credentials, System.Guid entityTypeId) {
            object[] results = this.Invoke("EntityTypeGet", new object[] {
                        credentials,
                        entityTypeId});
            return ((EntityTypeGetResult)(results[0]));
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://api.perfectview.nl/ApiGetVersion", RequestNamespace="http://api.perfectview.nl/", ResponseNamespace="http://api.perfectview.nl/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ApiGetVersionResult ApiGetVersion(ApiCredentials credentials) {
            object[] results = this.Invoke("ApiGetVersion", new object[] {
                        credentials});
            return ((ApiGetVersionResult)(results[0]));
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class ApiCredentials {
        
        /// <remarks/>
        public System.Guid ApiKey { get; set; }
        
        /// <remarks/>
        public System.Guid DatabaseId { get; set; }
        
        /// <remarks/>
        public System.Guid UserId { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class ApiResult {
        
        /// <remarks/>
        public bool Succeeded { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class RelationGetTelephoneBookResult {
        
        /// <remarks/>
        public ApiResult Result { get; set; }
        
        /// <remarks/>
        public TelephoneBookEntry[] TelephoneBookEntries { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class TelephoneBookEntry {
        
        /// <remarks/>
        public PvRelationData relation { get; set; }
        
        /// <remarks/>
        public PvTelephoneNumberData[] TelephoneNumbers { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class PvRelationData {
        
        /// <remarks/>
        public System.Guid Id { get; set; }
        
        /// <remarks/>
        public string DisplayName { get; set; }
        
        /// <remarks/>
        public System.Guid EntityTypeId { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class PvTelephoneNumberData {
        
        /// <remarks/>
        public string Type { get; set; }
        
        /// <remarks/>
        public string Name { get; set; }
        
        /// <remarks/>
        public string Field { get; set; }
        
        /// <remarks/>
        public string Description { get; set; }
        
        /// <remarks/>
        public string Value { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class EntityTypeGetResult {
        
        /// <remarks/>
        public ApiResult Result { get; set; }
        
        /// <remarks/>
        public EntityType EntityType { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class EntityType {
        
        /// <remarks/>
        public string DescriptionSingular { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.1038.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://api.perfectview.nl/")]
    public partial class ApiGetVersionResult {
        
        /// <remarks/>
        public ApiResult Result { get; set; }
        
        /// <remarks/>
        public string Version { get; set; }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityGetCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityGetCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityGetAttachmentsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityGetAttachmentsCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityGetAttachments_V2CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityGetAttachments_V2CompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityExistsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityExistsCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityFlowCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityFlowCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityDeleteProductLineCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityDeleteProductLineCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityDeleteProductLinesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityDeleteProductLinesCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityDeleteAttachmentCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityDeleteAttachmentCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityCloseCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityCloseCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityCreateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityCreateCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityAddNote_V2CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityAddNote_V2CompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityAddNoteCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityAddNoteCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityAddProductLineCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityAddProductLineCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityAddInvolvedCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityAddInvolvedCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1038.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ActivityAddAttachmentCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        internal ActivityAddAttachmentCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
        }
    }
}
