/*
 * Downloads report archives from the web service over HTTPS with basic authentication. Each
 * archive is opened by trying the configured passwords in turn, and each raport.xml entry is
 * yielded as a RaportEzla. The method is an iterator, so nothing is sent until the caller starts
 * enumerating.
 */
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Types;
using Syncfusion.Compression.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;

namespace DorbeNor.Enova.ImportZLA
{
    public class ZlaService
    {


        public static IEnumerable<XmlModels.RaportEzla> GetRaporty(string[] passwords, ZlaEnovaConfig config)
        {
            BasicHttpsBinding binding = new BasicHttpsBinding(BasicHttpsSecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            binding.SendTimeout = TimeSpan.FromMinutes(30);
            binding.ReceiveTimeout = TimeSpan.FromMinutes(30);
            // 100 × 1024 × 1024 = 104,857,600 bytes, the largest response accepted.
            binding.MaxReceivedMessageSize = 100 * 1024 * 1024;
            EndpointAddress endpointAddress = new EndpointAddress(new Uri(config.Endpoint));
            RaportyZlaService.wsdlPlatnikRaportyZla_PortTypeClient client = new RaportyZlaService.wsdlPlatnikRaportyZla_PortTypeClient(binding, endpointAddress);
            client.ClientCredentials.UserName.UserName = "b2b_platnik_raporty_zla";
            client.ClientCredentials.UserName.Password = "PASSWORD_PLACEHOLDER";
            string komunikat;
            RaportyZlaService.Raport[] raporty;
            // The start date is today plus DataOdOffset; the default of -29 starts the window 29
            // days back. A result other than "0" is only traced, and any returned reports are
            // still processed.
            if (client.pobierzRaporty(DateTime.Today.AddDays(config.DataOdOffset), config.Login, config.Haslo, config.Nip, out komunikat, out raporty) != "0")
            {
                Trace.WriteLine(komunikat);
            }
            client.Close();
            if (raporty != null)
            {



                foreach (var raport in raporty)
                {
                    var zipArchive = new ZipArchive {CheckCrc = false};
                    // Passwords are tried in order and the loop stops at the first one that opens
                    // the archive. After an "Incorrect Password" error a fresh archive replaces
                    // the failed one, so when no password works the report yields nothing. Any
                    // other exception propagates.
                    foreach (var password in passwords)
                    {
                        try
                        {
                            zipArchive.Open(new System.IO.MemoryStream(raport.zawartosc), true, password);
                        }
                        catch (Exception ex) when (ex.Message == "Incorrect Password")
                        {
                            zipArchive.Dispose();
                            zipArchive = new ZipArchive { CheckCrc = false };
                            continue;
                        }

                        break;
                    }

                    foreach (var zipArchiveItem in zipArchive.Items.Where(s => s.ItemName == "raport.xml"))
                    {
                        yield return XmlModels.RaportEzla.Deserialize<XmlModels.RaportEzla>(zipArchiveItem.DataStream);
                    }
                    zipArchive.Dispose();
                }
            }
        }
    }
}
