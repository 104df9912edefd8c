/*
 * Client of the payer's report web service, as a WSDL reference would generate it: one synchronous
 * operation, pobierzRaporty, in the XmlSerializer format. Every element lies in Namespace.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace DorbeNor.Enova.ImportZLA.RaportyZlaService
{
    [ServiceContract(Namespace = Raport.Namespace)]
    public interface wsdlPlatnikRaportyZla_PortType
    {
        [OperationContract(Action = Raport.Namespace + "/pobierzRaporty", ReplyAction = "*")]
        [XmlSerializerFormat]
        string pobierzRaporty(DateTime dataOd, string login, string haslo, string nip, out string komunikat, out Raport[] raporty);
    }

    [XmlType(Namespace = Namespace)]
    public class Raport
    {
        public const string Namespace = "urn:wsdlPlatnikRaportyZla";

        public byte[] zawartosc { get; set; }
    }

    public class wsdlPlatnikRaportyZla_PortTypeClient : ClientBase<wsdlPlatnikRaportyZla_PortType>, wsdlPlatnikRaportyZla_PortType
    {
        public wsdlPlatnikRaportyZla_PortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public string pobierzRaporty(DateTime dataOd, string login, string haslo, string nip, out string komunikat, out Raport[] raporty) =>
            Channel.pobierzRaporty(dataOd, login, haslo, nip, out komunikat, out raporty);
    }
}
