/*
 * Reads and writes the import settings through EnovaConfig under the fixed section names passed to
 * the base constructor. Each property uses its own name as the key, so renaming a property loses
 * its stored value, and the second argument of GetValue is the value used when nothing is stored.
 */
using System;
using Soneta.Business;
using Soneta.Kadry;
using Soneta.Kalend;
using Soneta.Types;
using System.Linq;

namespace DorbeNor.Enova.ImportZLA
{
    public class ZlaEnovaConfig : EnovaConfig
    {
        public ZlaEnovaConfig(ISessionable sessionable) : base(sessionable, "DorbeNor", "Zla")
        {
        }

        public string Login
        {
            get => GetValue<string>(nameof(Login), null);
            set => SetValue(nameof(Login), value);
        }

        public string Haslo
        {
            get => GetValue<string>(nameof(Haslo), null);
            set => SetValue(nameof(Haslo), value);
        }

        public string HasloRaport
        {
            get => GetValue<string>(nameof(HasloRaport), null);
            set => SetValue(nameof(HasloRaport), value);
        }

        public int DataOdOffset
        {
            // Added as days to today when reports are requested; the default -29 starts the window
            // 29 days back.
            get => GetValue(nameof(DataOdOffset), -29);
            set => SetValue(nameof(DataOdOffset), value);
        }

        public string Nip
        {
            get => GetValue<string>(nameof(Nip), null);
            set => SetValue(nameof(Nip), value);
        }

        public string Endpoint
        {
            get => GetValue(nameof(Endpoint), "https://pue.zus.pl:8500/ws/zus.channel.platnikRaportyZla:wsdlPlatnikRaportyZla/zus_channel_platnikRaportyZla_wsdlPlatnikRaportyZla_Port");
            set => SetValue(nameof(Endpoint), value);
        }

        /// <summary>
        /// Stored as one pipe-joined string, and Trim removes separators left by empty first or
        /// last entries. {"a","b"} is stored as "a|b" and read back as two items, and an unset
        /// value reads as an empty array. A "|" inside a password would split it in two.
        /// </summary>
        public string[] HaslaArchiwum
        {
            get => GetValue<string>(nameof(HaslaArchiwum), null)?.Split('|') ?? Array.Empty<string>();
            set => SetValue(nameof(HaslaArchiwum), value == null ? null : string.Join("|", value).Trim('|'));
        }

        public DefinicjaNieobecnosci ZwolnienieChorobowe
        {
            get => GetValue<DefinicjaNieobecnosci>(nameof(ZwolnienieChorobowe), null);
            set => SetValue(nameof(ZwolnienieChorobowe), value);
        }

        public DefinicjaNieobecnosci OpiekaNadCzlonkiemRodziny
        {
            get => GetValue<DefinicjaNieobecnosci>(nameof(OpiekaNadCzlonkiemRodziny), null);
            set => SetValue(nameof(OpiekaNadCzlonkiemRodziny), value);
        }

        /// <summary>
        /// The empty default skips the raw XML copies and makes the disk copy's path start at
        /// "/Logi".
        /// </summary>
        public string SaveLocation
        {
            get => GetValue<string>(nameof(SaveLocation), string.Empty);
            set => SetValue(nameof(SaveLocation), value);
        }

        /// <summary>
        /// When empty, no workbook is built and no mail is sent.
        /// </summary>
        public string SendLogsEmail
        {
            get => GetValue<string>(nameof(SendLogsEmail), string.Empty);
            set => SetValue(nameof(SendLogsEmail), value);
        }
    }
}
