using System;
using System.Xml.Serialization;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://telvero.com/server/conf/getNetworkMapping")]
public enum assetDataComputerPlatform {
    
    eWindows,
    
    eLinux,
    
    eMac,
    
    eDhcpServer,
    
    eRouter,
    
    eSwitch,
    
    ePrinter,
    
    eUnknownPlatformOS,
}
