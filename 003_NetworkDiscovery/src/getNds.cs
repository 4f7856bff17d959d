using System.Xml.Serialization;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telvero.com/server/conf/getNds")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://telvero.com/server/conf/getNds", IsNullable=false)]
public class getNds {
    
    private string commandField;
    
    private string discoveryServiceNameField;
    
    private getNdsGetHostsByIp GetHostsByIpField;
    
    private getNdsGetHostsByDomain GetHostsByDomainField;
    
    public string command {
        get {
            return this.commandField;
        }
        set {
            this.commandField = value;
        }
    }
    
    public string discoveryServiceName {
        get {
            return this.discoveryServiceNameField;
        }
        set {
            this.discoveryServiceNameField = value;
        }
    }
    
    public getNdsGetHostsByIp GetHostsByIp {
        get {
            return this.GetHostsByIpField;
        }
        set {
            this.GetHostsByIpField = value;
        }
    }
    
    public getNdsGetHostsByDomain GetHostsByDomain {
        get {
            return this.GetHostsByDomainField;
        }
        set {
            this.GetHostsByDomainField = value;
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telvero.com/server/conf/getNds")]
public class getNdsGetHostsByIp {
    
    private string startIpField;
    
    private string endIpField;
    
    private string[] ignoreIpListField;
    
    private int listTypeField;
    
    public string startIp {
        get {
            return this.startIpField;
        }
        set {
            this.startIpField = value;
        }
    }
    
    public string endIp {
        get {
            return this.endIpField;
        }
        set {
            this.endIpField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute("ignoreIpList")]
    public string[] ignoreIpList {
        get {
            return this.ignoreIpListField;
        }
        set {
            this.ignoreIpListField = value;
        }
    }
    
    public int listType {
        get {
            return this.listTypeField;
        }
        set {
            this.listTypeField = value;
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telvero.com/server/conf/getNds")]
public class getNdsGetHostsByDomain {
    
    private string domainNameField;
    
    private string[] ignoreHostsListField;
    
    private int listTypeField;
    
    private getNdsGetHostsByDomainCredentials credentialsField;
    
    public string domainName {
        get {
            return this.domainNameField;
        }
        set {
            this.domainNameField = value;
        }
    }
    
    [System.Xml.Serialization.XmlElementAttribute("ignoreHostsList")]
    public string[] ignoreHostsList {
        get {
            return this.ignoreHostsListField;
        }
        set {
            this.ignoreHostsListField = value;
        }
    }
    
    public int listType {
        get {
            return this.listTypeField;
        }
        set {
            this.listTypeField = value;
        }
    }
    
    public getNdsGetHostsByDomainCredentials credentials {
        get {
            return this.credentialsField;
        }
        set {
            this.credentialsField = value;
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telvero.com/server/conf/getNds")]
public class getNdsGetHostsByDomainCredentials {
    
    private string domainField;
    
    private string userField;
    
    private string passwordField;
    
    public string domain {
        get {
            return this.domainField;
        }
        set {
            this.domainField = value;
        }
    }
    
    public string user {
        get {
            return this.userField;
        }
        set {
            this.userField = value;
        }
    }
    
    public string password {
        get {
            return this.passwordField;
        }
        set {
            this.passwordField = value;
        }
    }
}
