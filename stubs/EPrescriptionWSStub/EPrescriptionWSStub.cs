// A stand-in for the e-prescription web service, for the tests and the example: it is not the real
// service. It answers the 13 SOAP 1.1 RPC/encoded operations of EPrescriptionWSService on an
// HttpListener and keeps everything in memory, listed in the order of series and no.
//
// Its own plain convention for the reports: the root element of a report carries, as attributes, the
// same names that the proxy's parameters use. A prescribed prescription (insuranceHouseCode,
// providerCode, physicianStencilNo, series, no, prescriptionDate as yyyy-MM-dd, cid) is kept by series
// and no; an issued or a hospital prescription by series, no and fractionNo. An updateInvoices request
// holds one child per released prescription, with series, no, fractionNo and invoiceNo.
//
// Run: EPrescriptionWSStub.exe [prefix], by default http://localhost:8080/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

public class EPrescriptionWSStub
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
    static readonly XNamespace Service = "http://processPrescription.webservices.utils.svapnt.siveco.ro";
    static readonly string[] PrescribedKey = { "series", "no" };
    static readonly string[] ReleasedKey = { "series", "no", "fractionNo" };

    readonly HttpListener listener = new HttpListener();
    readonly SortedDictionary<string, XElement> prescribed = new SortedDictionary<string, XElement>();
    readonly SortedDictionary<string, XElement> issued = new SortedDictionary<string, XElement>();
    readonly SortedDictionary<string, XElement> hospital = new SortedDictionary<string, XElement>();

    public static void Main(string[] args)
    {
        new EPrescriptionWSStub().Start(args.Length > 0 ? args[0] : "http://localhost:8080/");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start(string prefix)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            XElement body;
            try
            {
                var operation = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                var result = Answer(operation);
                body = new XElement(Service + (operation.Name.LocalName + "Response"),
                    new XElement(operation.Name.LocalName + "Return",
                        new XAttribute(Xsi + "type", result is int ? "xsd:int" : "xsd:string"), result));
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                body = new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message), new XElement("detail"));
            }
            var envelope = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XAttribute(XNamespace.Xmlns + "xsd", Xsd), new XElement(Soap + "Body", body));
            context.Response.ContentType = "text/xml; charset=utf-8";
            using (var output = context.Response.OutputStream)
                new XDocument(envelope).Save(output);
        }
    }

    object Answer(XElement operation)
    {
        Func<string, string> parameter = name => (string)operation.Element(name);
        switch (operation.Name.LocalName)
        {
            case "processPrescribedPrescription":
                return Keep(prescribed, parameter("reportXml"), PrescribedKey);
            case "processIssuedPrescription":
                return Keep(issued, parameter("reportXml"), ReleasedKey);
            case "processHospitalPrescription":
                return Keep(hospital, parameter("reportXml"), ReleasedKey);
            case "getPrescribedPrescription":
                return Find(prescribed, Key(parameter, PrescribedKey)).ToString();
            case "getReleasedPrescription":
                return Find(issued, Key(parameter, ReleasedKey)).ToString();
            case "getReleasedHospitalPrescription":
                return Find(hospital, Key(parameter, ReleasedKey)).ToString();
            case "cancelPrescribedPrescription":
                return prescribed.Remove(Key(parameter, PrescribedKey)) ? 0 : 1;
            case "cancelReleasedPrescription":
                return issued.Remove(Key(parameter, ReleasedKey)) ? 0 : 1;
            case "cancelReleasedHospitalPrescription":
                return hospital.Remove(Key(parameter, ReleasedKey)) ? 0 : 1;
            case "updateInvoices":
                var updated = 0;
                foreach (var invoice in XElement.Parse(parameter("requestXml")).Elements())
                {
                    XElement report;
                    if (invoice.Attribute("invoiceNo") != null && issued.TryGetValue(Key(Attributes(invoice), ReleasedKey), out report))
                    {
                        report.SetAttributeValue("invoiceNo", (string)invoice.Attribute("invoiceNo"));
                        updated++;
                    }
                }
                return updated;
            case "getPrescribedPrescriptionsForCid":
                var cid = (string)XElement.Parse(parameter("requestXml")).Attribute("cid");
                return new XElement("prescriptions", prescribed.Values.Where(p => (string)p.Attribute("cid") == cid)).ToString();
            case "downloadNotReportedPrescriptionsReport":
                return new XElement("report", Prescribed(parameter("insuranceHouseCode"), parameter("fromDate"), parameter("toDate"))
                    .Where(p => (string)p.Attribute("physicianStencilNo") == parameter("stencilNo") && !Released(p))
                    .Select(p => new XElement("prescription", p.Attribute("series"), p.Attribute("no"), p.Attribute("prescriptionDate")))).ToString();
            case "getStatusForPrescriptions":
                return new XElement("statuses", Prescribed(parameter("insuranceHouseCode"), parameter("startFrom"), parameter("endTo"))
                    .Select(p => new XElement("prescription", p.Attribute("series"), p.Attribute("no"),
                        new XAttribute("status", Released(p) ? "released" : "prescribed")))).ToString();
            default:
                throw new InvalidOperationException("Unknown operation " + operation.Name.LocalName);
        }
    }

    static string Keep(IDictionary<string, XElement> store, string reportXml, string[] keyNames)
    {
        var report = XElement.Parse(reportXml);
        if (keyNames.Any(name => report.Attribute(name) == null))
            throw new InvalidOperationException("The report has no " + string.Join(", ", keyNames));
        store[Key(Attributes(report), keyNames)] = report;
        return new XElement("receipt", keyNames.Select(name => report.Attribute(name))).ToString();
    }

    static XElement Find(IDictionary<string, XElement> store, string key)
    {
        XElement report;
        if (!store.TryGetValue(key, out report))
            throw new InvalidOperationException("No such prescription: " + key);
        return report;
    }

    static Func<string, string> Attributes(XElement element) => name => (string)element.Attribute(name);

    static string Key(Func<string, string> value, string[] names) => string.Join("|", names.Select(value));

    // Prescribed prescriptions of an insurance house dated within the period; dates compare as yyyy-MM-dd.
    IEnumerable<XElement> Prescribed(string insuranceHouseCode, string from, string to)
    {
        return prescribed.Values.Where(p => (string)p.Attribute("insuranceHouseCode") == insuranceHouseCode
            && string.CompareOrdinal((string)p.Attribute("prescriptionDate"), from.Substring(0, 10)) >= 0
            && string.CompareOrdinal((string)p.Attribute("prescriptionDate"), to.Substring(0, 10)) <= 0);
    }

    bool Released(XElement prescription)
    {
        var key = Key(Attributes(prescription), PrescribedKey);
        return issued.Values.Any(i => Key(Attributes(i), PrescribedKey) == key);
    }
}
