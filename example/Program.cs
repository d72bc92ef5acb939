using System;
using System.IO;
using System.Xml.Linq;
using EasySIUIActiveX.EPrescriptionWS;

// Submits the prescribed prescription in the report file named on the command line,
// then reads it back from the service whose address the setting gives.
class Program
{
    static void Main(string[] args)
    {
        var reportXml = File.ReadAllText(args[0]);
        var report = XElement.Parse(reportXml);
        Func<string, string> value = name => (string)report.Attribute(name);

        var service = new EPrescriptionWSService();
        Console.WriteLine(service.processPrescribedPrescription(reportXml));
        Console.WriteLine(service.getPrescribedPrescription(value("providerCode"), value("physicianStencilNo"),
            value("contractNo"), value("contractType"), value("insuranceHouseCode"), value("series"), value("no"),
            DateTime.Parse(value("prescriptionDate"))));
    }
}
