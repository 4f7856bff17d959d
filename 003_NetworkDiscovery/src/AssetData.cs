using System.Xml.Serialization;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://telvero.com/server/conf/getNetworkMapping")]
public class assetData
{

    private string[] adminUsersField;

    private extraData[] extraInformationField;

    private string nameField;

    private string oSNameField;

    private assetDataComputerPlatform computerPlatformField;

    private string ipField;

    private string agentVersionField;

    public assetData()
    {
        this.nameField = "eUnknownPlatformOS";
        this.oSNameField = "";
        this.ipField = "";
        this.agentVersionField = "";
    }

    [System.Xml.Serialization.XmlElementAttribute("adminUsers")]
    public string[] adminUsers
    {
        get
        {
            return this.adminUsersField;
        }
        set
        {
            this.adminUsersField = value;
        }
    }

    [System.Xml.Serialization.XmlElementAttribute("extraInformation")]
    public extraData[] extraInformation
    {
        get
        {
            return this.extraInformationField;
        }
        set
        {
            this.extraInformationField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("eUnknownPlatformOS")]
    public string Name
    {
        get
        {
            return this.nameField;
        }
        set
        {
            this.nameField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string OSName
    {
        get
        {
            return this.oSNameField;
        }
        set
        {
            this.oSNameField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public assetDataComputerPlatform ComputerPlatform
    {
        get
        {
            return this.computerPlatformField;
        }
        set
        {
            this.computerPlatformField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string IP
    {
        get
        {
            return this.ipField;
        }
        set
        {
            this.ipField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    [System.ComponentModel.DefaultValueAttribute("")]
    public string agentVersion
    {
        get
        {
            return this.agentVersionField;
        }
        set
        {
            this.agentVersionField = value;
        }
    }
}
