using System.Xml.Serialization;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.ComponentModel;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.1")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telvero.com/server/conf/getNdsResp")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://telvero.com/server/conf/getNdsResp", IsNullable=false)]
public class getNdsResp {
    
    private string[] ndsRespListField;
    
    [System.Xml.Serialization.XmlElementAttribute("ndsRespList")]
    public string[] ndsRespList {
        get {
            return this.ndsRespListField;
        }
        set {
            this.ndsRespListField = value;
        }
    }
}
