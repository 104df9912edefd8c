/*
 * XmlSerializer models for one report: DaneDokumentu holds a document's raw string fields, and
 * DaneRaportu holds the report header. The [XmlIgnore] properties convert the strings into Soneta
 * types and local enums. Date converters return Empty when parsing fails. Enum converters throw on
 * unknown or null text, so a bad document fails its import.
 */
using System.Xml.Serialization;

namespace DorbeNor.Enova.ImportZLA.XmlModels
{
    [XmlRootAttribute(ElementName = "daneDokumentu")]
    public class DaneDokumentu
    {
        [XmlElement(ElementName = "seria")]
        public string? Seria { get; set; }

        [XmlIgnore]
        public string SeriaNumer => Seria + Numer;

        [XmlElement(ElementName = "status")]
        public string? Status { get; set; }

        [XmlIgnore]
        public Statuses StatusEnova
        {
            get
            {
                switch (Status.ToUpper())
                {
                    case "WYSTAWIONE":
                        return Statuses.Wystawione;
                    case "ANULOWANE":
                        return Statuses.Anulowane;
                    case "SKORYGOWANE":
                        return Statuses.Skorygowane;
                    case "WSTECZNE - DO WYJAŚNIENIA":
                        return Statuses.WsteczneDoWyjasnienia;
                    case "WSTECZNE - UZASADNIONE":
                        return Statuses.WsteczneUzasadnione;
                    case "WSTECZNE - NIE UZASADNIONE":
                        return Statuses.WsteczneNieUzasadnione;
                    default:
                        throw new System.Exception($"Nieznany status nieobecności '{Status}'");
                }
            }
        }

        public enum Statuses
        {
            Wystawione,
            Anulowane,
            Skorygowane,
            WsteczneDoWyjasnienia,
            WsteczneUzasadnione,
            WsteczneNieUzasadnione
        }

        [XmlElement(ElementName = "numer")]
        public string? Numer { get; set; }

        [XmlElement(ElementName = "dataWystawienia")]
        public string? DataWystawienia { get; set; }

        [XmlIgnore]
        public Soneta.Types.Date DataWystawieniaEnova
        {
            get
            {
                if (Soneta.Types.Date.TryParse(DataWystawienia, System.Globalization.CultureInfo.InvariantCulture, out Soneta.Types.Date date))
                {
                    return date;
                }
                else
                {
                    return Soneta.Types.Date.Empty;
                }
            }
        }

        [XmlElement(ElementName = "dataZus")]
        public string? DataZus { get; set; }

        [XmlElement(ElementName = "okresZwolnienia")]
        public OkresZwolnienia? OkresZwolnienia { get; set; }

        [XmlIgnore]
        public Soneta.Types.FromTo OkresZwolnieniaEnova
        {
            get
            {
                if (Soneta.Types.Date.TryParse(OkresZwolnienia.DataOd, System.Globalization.CultureInfo.InvariantCulture, out Soneta.Types.Date dataOd) &&
                    Soneta.Types.Date.TryParse(OkresZwolnienia.DataDo, System.Globalization.CultureInfo.InvariantCulture, out Soneta.Types.Date dataDo))
                {
                    return new Soneta.Types.FromTo(dataOd, dataDo);
                }
                else
                {
                    return Soneta.Types.FromTo.Empty;
                }
            }
        }

        [XmlElement(ElementName = "okresWSzpitalu")]
        public OkresWSzpitalu? OkresWSzpitalu { get; set; }

        [XmlIgnore]
        public Soneta.Types.FromTo OkresWSzpitaluEnova
        {
            get
            {
                if (Soneta.Types.Date.TryParse(OkresWSzpitalu?.DataOd, System.Globalization.CultureInfo.InvariantCulture, out Soneta.Types.Date dataOd) &&
                    Soneta.Types.Date.TryParse(OkresWSzpitalu?.DataDo, System.Globalization.CultureInfo.InvariantCulture, out Soneta.Types.Date dataDo))
                {
                    return new Soneta.Types.FromTo(dataOd, dataDo);
                }
                else
                {
                    return Soneta.Types.FromTo.Empty;
                }
            }
        }

        [XmlElement(ElementName = "kodChorobyA")]
        public string? KodChorobyA { get; set; }

        [XmlElement(ElementName = "kodChorobyB")]
        public string? KodChorobyB { get; set; }

        [XmlElement(ElementName = "kodChorobyC")]
        public string? KodChorobyC { get; set; }

        [XmlElement(ElementName = "kodChorobyD")]
        public string? KodChorobyD { get; set; }

        [XmlElement(ElementName = "kodChorobyE")]
        public string? KodChorobyE { get; set; }

        [XmlIgnore]
        public string? KodChorobyEnova
        {
            get
            {
                var kod = string.Empty;
                if (!string.IsNullOrWhiteSpace(KodChorobyA))
                    kod += KodChorobyA.ToUpper() + "/";
                if (!string.IsNullOrWhiteSpace(KodChorobyB))
                    kod += KodChorobyB.ToUpper() + "/";
                if (!string.IsNullOrWhiteSpace(KodChorobyC))
                    kod += KodChorobyC.ToUpper() + "/";
                if (!string.IsNullOrWhiteSpace(KodChorobyD))
                    kod += KodChorobyD.ToUpper() + "/";
                if (!string.IsNullOrWhiteSpace(KodChorobyE))
                    kod += KodChorobyE.ToUpper() + "/";

                return kod.TrimEnd('/');
            }
        }

        [XmlElement(ElementName = "wskazaniaLekarskie")]
        public string? WskazaniaLekarskie { get; set; }

        [XmlIgnore]
        public WskazanieLekarskie WskazaniaLekarskieEnova
        {
            get
            {
                switch (WskazaniaLekarskie.ToUpper())
                {
                    case "1":
                        return WskazanieLekarskie.MusiLezec;
                    case "2":
                        return WskazanieLekarskie.MozeChodzic;
                    default:
                        throw new System.Exception($"Nieznane wskazanie lekarskie '{WskazaniaLekarskie}'");
                }
            }
        }

        [XmlElement(ElementName = "miejsceUbezpieczenia")]
        public string? MiejsceUbezpieczenia { get; set; }

        [XmlIgnore]
        public MiejscaUbezpieczenia MiejsceUbezpieczeniaEnova
        {
            get
            {
                switch (MiejsceUbezpieczenia.ToUpper())
                {
                    case "1":
                        return MiejscaUbezpieczenia.ZUS;
                    case "2":
                        return MiejscaUbezpieczenia.KRUS;
                    case "3":
                        return MiejscaUbezpieczenia.Polska;
                    case "4":
                        return MiejscaUbezpieczenia.InnyKraj;
                    default:
                        throw new System.Exception($"Nieznane miejsce ubezpieczenia '{MiejsceUbezpieczenia}'");
                }
            }
        }

        [XmlElement(ElementName = "czyAnulowane")]
        public string? CzyAnulowane { get; set; }

        [XmlIgnore]
        public bool Anulowane => CzyAnulowane.ToUpper() == "TAK";

        [XmlElement(ElementName = "kodPokrewienstwa")]
        public string? KodPokrewienstwa { get; set; }

        [XmlElement(ElementName = "dataUrodzeniaOsoby")]
        public string? DataUrodzeniaOsoby { get; set; }

        [XmlIgnore]
        public Soneta.Types.Date DataUrodzeniaOsobyEnova
        {
            get
            {
                if (Soneta.Types.Date.TryParse(DataUrodzeniaOsoby, System.Globalization.CultureInfo.InvariantCulture, out Soneta.Types.Date date))
                {
                    return date;
                }
                else
                {
                    return Soneta.Types.Date.Empty;
                }
            }
        }

        public enum WskazanieLekarskie
        {
            MusiLezec,
            MozeChodzic
        }

        public enum MiejscaUbezpieczenia
        {
            ZUS,
            KRUS,
            Polska,
            InnyKraj
        }
    }

    [XmlRootAttribute(ElementName = "daneRaportu")]
    public class DaneRaportu
    {
        [XmlElement(ElementName = "dataWygenerowania")]
        public string? DataWygenerowania { get; set; }

        [XmlElement(ElementName = "adresEmail")]
        public string? AdresEmail { get; set; }

        [XmlElement(ElementName = "platnik")]
        public Platnik? Platnik { get; set; }

        [XmlElement(ElementName = "typRaportu")]
        public string? TypRaportu { get; set; }

        [XmlElement(ElementName = "zakresDokumentow")]
        public string? ZakresDokumentow { get; set; }

        [XmlElement(ElementName = "dolaczDokumentyXml")]
        public string? DolaczDokumentyXml { get; set; }

        [XmlElement(ElementName = "liczbaDokumentowEzla")]
        public string? LiczbaDokumentowEzla { get; set; }
    }

    [XmlRootAttribute(ElementName = "raportEzla")]
    public class RaportEzla
    {
        [XmlElement(ElementName = "daneRaportu")]
        public DaneRaportu? DaneRaportu { get; set; }

        [XmlElement(ElementName = "dokumentyEzla")]
        public System.Collections.Generic.List<DokumentyEzla> DokumentyEzla { get; set; } = new System.Collections.Generic.List<DokumentyEzla>();

        /// <summary>
        /// No XML declaration is written: a string writer would declare utf-16, and a copy saved
        /// as UTF-8 would then fail to load again.
        /// </summary>
        public static string Serialize(object obj)
        {
            using var writer = new System.IO.StringWriter();
            using (var xmlWriter = System.Xml.XmlWriter.Create(writer, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                new XmlSerializer(obj.GetType()).Serialize(xmlWriter, obj);
            }
            return writer.ToString();
        }

        public static T Deserialize<T>(System.IO.Stream stream) => (T)new XmlSerializer(typeof(T)).Deserialize(stream);

        public static T Deserialize<T>(string path)
        {
            using var stream = System.IO.File.OpenRead(path);
            return Deserialize<T>(stream);
        }
    }

    [XmlRootAttribute(ElementName = "dokumentyEzla")]
    public class DokumentyEzla
    {
        [XmlElement(ElementName = "daneUbezpieczonego")]
        public DaneUbezpieczonego? DaneUbezpieczonego { get; set; }

        [XmlElement(ElementName = "daneDokumentu")]
        public DaneDokumentu? DaneDokumentu { get; set; }
    }

    [XmlRootAttribute(ElementName = "daneUbezpieczonego")]
    public class DaneUbezpieczonego
    {
        [XmlElement(ElementName = "pesel")]
        public string? Pesel { get; set; }

        [XmlElement(ElementName = "paszport")]
        public string? Paszport { get; set; }
    }

    [XmlRootAttribute(ElementName = "okresZwolnienia")]
    public class OkresZwolnienia
    {
        [XmlElement(ElementName = "dataOd")]
        public string? DataOd { get; set; }

        [XmlElement(ElementName = "dataDo")]
        public string? DataDo { get; set; }
    }

    [XmlRootAttribute(ElementName = "okresWSzpitalu")]
    public class OkresWSzpitalu
    {
        [XmlElement(ElementName = "dataOd")]
        public string? DataOd { get; set; }

        [XmlElement(ElementName = "dataDo")]
        public string? DataDo { get; set; }
    }

    [XmlRootAttribute(ElementName = "platnik")]
    public class Platnik
    {
    }
}
