#pragma warning disable 1591

namespace SelteRio.WebReference1 {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost/")]
    public partial class EmailInfo {
        
        private string strFromDisplayNameField;
        
        private string strFromAddrField;
        
        private string[] strToAddrListField;
        
        private string strSubjectField;
        
        private string strBodyField;
        
        private string strSMTPServerField;
        
        private string strSMTPUsernameField;
        
        private string strSMTPPasswordField;

        /// <remarks/>
        public string strFromDisplayName {
            get {
                return this.strFromDisplayNameField;
            }
            set {
                this.strFromDisplayNameField = value;
            }
        }
        
        /// <remarks/>
        public string strFromAddr {
            get {
                return this.strFromAddrField;
            }
            set {
                this.strFromAddrField = value;
            }
        }
        
        /// <remarks/>
        public string[] strToAddrList {
            get {
                return this.strToAddrListField;
            }
            set {
                this.strToAddrListField = value;
            }
        }
        
        /// <remarks/>
        public string strSubject {
            get {
                return this.strSubjectField;
            }
            set {
                this.strSubjectField = value;
            }
        }
        
        /// <remarks/>
        public string strBody {
            get {
                return this.strBodyField;
            }
            set {
                this.strBodyField = value;
            }
        }
        
        /// <remarks/>
        public string strSMTPServer {
            get {
                return this.strSMTPServerField;
            }
            set {
                this.strSMTPServerField = value;
            }
        }
        
        /// <remarks/>
        public string strSMTPUsername {
            get {
                return this.strSMTPUsernameField;
            }
            set {
                this.strSMTPUsernameField = value;
            }
        }
        
        /// <remarks/>
        public string strSMTPPassword {
            get {
                return this.strSMTPPasswordField;
            }
            set {
                this.strSMTPPasswordField = value;
            }
        }
    }
}

#pragma warning restore 1591
