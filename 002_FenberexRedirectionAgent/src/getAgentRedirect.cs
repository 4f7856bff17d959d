using System;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml.Serialization;

[Serializable]
[XmlType(AnonymousType = true, Namespace = "http://telvero.com/server/conf/getAgentRedirect")]
[DesignerCategory("code")]
[XmlRoot(Namespace = "http://telvero.com/server/conf/getAgentRedirect", IsNullable = false)]
[GeneratedCode("xsd", "4.0.30319.1")]
[DebuggerStepThrough]
public class getAgentRedirect
{
    private string commandField;

    private getAgentRedirectAgentRedirectParams agentRedirectParamsField;

    public string command
    {
        get
        {
            return this.commandField;
        }
        set
        {
            this.commandField = value;
        }
    }

    public getAgentRedirectAgentRedirectParams AgentRedirectParams
    {
        get
        {
            return this.agentRedirectParamsField;
        }
        set
        {
            this.agentRedirectParamsField = value;
        }
    }
}

[Serializable]
[XmlType(AnonymousType = true, Namespace = "http://telvero.com/server/conf/getAgentRedirect")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.0.30319.1")]
public class getAgentRedirectAgentRedirectParams
{
    private string serverUrlField;

    private string serverSerialField;

    private string accountIdField;

    private string proxyUrlField;

    private string proxyPortField;

    public string serverUrl
    {
        get
        {
            return this.serverUrlField;
        }
        set
        {
            this.serverUrlField = value;
        }
    }

    public string serverSerial
    {
        get
        {
            return this.serverSerialField;
        }
        set
        {
            this.serverSerialField = value;
        }
    }

    public string accountId
    {
        get
        {
            return this.accountIdField;
        }
        set
        {
            this.accountIdField = value;
        }
    }

    public string proxyUrl
    {
        get
        {
            return this.proxyUrlField;
        }
        set
        {
            this.proxyUrlField = value;
        }
    }

    public string proxyPort
    {
        get
        {
            return this.proxyPortField;
        }
        set
        {
            this.proxyPortField = value;
        }
    }
}
