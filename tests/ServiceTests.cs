/*
 * Runs the generated proxy over HTTP against the in-memory EPrescriptionWSStub and checks its
 * answers, including how stub faults reach the caller as SoapException. StubFixture starts one
 * stub on a free loopback port for the whole class and stops it afterwards. Every test here
 * therefore shares one store that is never cleared, so each test keeps its reports apart by its
 * own series or insurance house.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using EasySIUIActiveX.EPrescriptionWS;
using Xunit;

namespace EasySIUIActiveX.Tests
{
    // Starts the stand-in of the service on a free port for the tests of this class.
    public class StubFixture : IDisposable
    {
        readonly EPrescriptionWSStub stub = new EPrescriptionWSStub();

        public string Url { get; }

        public StubFixture()
        {
            // Port 0 lets the operating system pick a free port; the probe stops at once so the
            // stub's HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            stub.Start($"http://localhost:{port}/");
            // The stub listens on the root prefix and dispatches on the SOAP body, not the path,
            // so this path only mirrors the setting's default shape.
            Url = $"http://localhost:{port}/EPrescriptionWS/services/EPrescriptionWS";
        }

        /// <summary>
        /// Closing the listener makes the stub's blocked GetContext throw, which ends its serving
        /// thread.
        /// </summary>
        public void Dispose() => stub.Stop();
    }

    public class ServiceTests : IClassFixture<StubFixture>
    {
        /// <summary>
        /// The stub keys prescribed reports by series and no alone, so this date and the provider,
        /// stencil and contract arguments beside it don't affect which report is found or
        /// cancelled.
        /// </summary>
        static readonly DateTime Date = new DateTime(2026, 3, 10);
        readonly EPrescriptionWSService service;

        public ServiceTests(StubFixture stub)
        {
            service = new EPrescriptionWSService { Url = stub.Url };
        }

        /// <summary>
        /// Puts key and filter fields as root attributes, the date as yyyy-MM-dd text because the
        /// stub compares dates as strings, and a drug child so a test can tell the whole report
        /// came back.
        /// </summary>
        static string Prescribed(string series, string no, string date, string cid = "CID-0", string house = "CAS-B") =>
            $"<prescription insuranceHouseCode='{house}' providerCode='P1' physicianStencilNo='S1' series='{series}' no='{no}' prescriptionDate='{date}' cid='{cid}'><drug code='D1'/></prescription>";

        /// <summary>
        /// Reads one attribute from each child of the answer's root, in document order:
        /// "&lt;prescriptions&gt;&lt;prescription no='1'/&gt;&lt;/prescriptions&gt;" with "no"
        /// gives { "1" }.
        /// </summary>
        static string[] Attribute(string xml, string name) =>
            XElement.Parse(xml).Elements().Select(e => (string)e.Attribute(name)).ToArray();

        [Fact]
        public void PrescribedPrescriptionIsSubmittedReadListedForItsCidAndCancelled()
        {
            Assert.Equal("<receipt series=\"PR\" no=\"1\" />", service.processPrescribedPrescription(Prescribed("PR", "1", "2026-03-10", "CID-1")));
            service.processPrescribedPrescription(Prescribed("PR", "2", "2026-03-10", "CID-2"));

            Assert.Contains("<drug code=\"D1\" />", service.getPrescribedPrescription("P1", "S1", "C1", "MF", "CAS-B", "PR", "1", Date));
            // Only PR 1 carries CID-1; PR 2 and other tests' reports, with CID-2 or the default
            // CID-0, are left out.
            Assert.Equal(new[] { "1" }, Attribute(service.getPrescribedPrescriptionsForCid("<request cid='CID-1'/>"), "no"));
            Assert.Equal(0, service.cancelPrescribedPrescription("P1", "S1", "C1", "MF", "CAS-B", "PR", "1", Date, "error"));
            // The first cancel removed PR 1 and returned 0; the second finds nothing and returns
            // 1.
            Assert.Equal(1, service.cancelPrescribedPrescription("P1", "S1", "C1", "MF", "CAS-B", "PR", "1", Date, "error"));
        }

        [Fact]
        public void IssuedPrescriptionIsReportedReadInvoicedAndCancelled()
        {
            Assert.Equal("<receipt series=\"IS\" no=\"1\" fractionNo=\"2\" />", service.processIssuedPrescription("<issued series='IS' no='1' fractionNo='2'/>"));

            // Only the first invoice matches a stored issued report by series, no and fractionNo;
            // fraction 3 was never reported, so the count is 1.
            Assert.Equal(1, service.updateInvoices("<invoices><invoice series='IS' no='1' fractionNo='2' invoiceNo='F-9'/><invoice series='IS' no='1' fractionNo='3' invoiceNo='F-10'/></invoices>"));
            Assert.Contains("invoiceNo=\"F-9\"", service.getReleasedPrescription("P1", "W1", "CAS-B", "IS", "1", 2));
            Assert.Equal(0, service.cancelReleasedPrescription("P1", "W1", "CAS-B", "IS", "1", 2, "error"));
            // The cancel removed the report, so the stub answers with HTTP 500 and a SOAP fault,
            // which the proxy raises as SoapException.
            Assert.Throws<SoapException>(() => service.getReleasedPrescription("P1", "W1", "CAS-B", "IS", "1", 2));
        }

        [Fact]
        public void HospitalPrescriptionIsReportedReadAndCancelled()
        {
            Assert.Equal("<receipt series=\"HS\" no=\"1\" fractionNo=\"1\" />", service.processHospitalPrescription("<hospital series='HS' no='1' fractionNo='1' ward='W2'/>"));

            Assert.Contains("ward=\"W2\"", service.getReleasedHospitalPrescription("P1", "W1", "CAS-B", "HS", "1", 1));
            Assert.Equal(0, service.cancelReleasedHospitalPrescription("P1", "W1", "CAS-B", "HS", "1", 1, "error"));
            Assert.Equal(1, service.cancelReleasedHospitalPrescription("P1", "W1", "CAS-B", "HS", "1", 1, "error"));
        }

        [Fact]
        public void ReportsTakeThePrescriptionsOfThePeriod()
        {
            service.processPrescribedPrescription(Prescribed("RP", "1", "2026-03-01", house: "CAS-R"));
            service.processPrescribedPrescription(Prescribed("RP", "2", "2026-03-31", house: "CAS-R"));
            service.processPrescribedPrescription(Prescribed("RP", "3", "2026-04-01", house: "CAS-R"));
            // This marks RP 2 as released, because the stub matches issued reports to prescribed
            // ones on series and no only.
            service.processIssuedPrescription("<issued series='RP' no='2' fractionNo='1'/>");
            DateTime from = new DateTime(2026, 3, 1), to = new DateTime(2026, 3, 31);

            // The stub compares the first ten characters of each sent date with prescriptionDate,
            // bounds included: RP 1 (2026-03-01) and RP 2 (2026-03-31) fall inside, RP 3
            // (2026-04-01) does not, and RP 2 is released, leaving only 1.
            Assert.Equal(new[] { "1" }, Attribute(service.downloadNotReportedPrescriptionsReport("CAS-R", from, to, "P1", "S1"), "no"));
            var statuses = service.getStatusForPrescriptions("CAS-R", "P1", "C1", "MF", from, to, "W1");
            // Both prescriptions of the period come back in key order, RP|1 before RP|2.
            Assert.Equal(new[] { "1", "2" }, Attribute(statuses, "no"));
            Assert.Equal(new[] { "prescribed", "released" }, Attribute(statuses, "status"));
        }

        [Fact]
        public void ReadOfAPrescriptionNeverSubmittedThrowsSoapException()
        {
            // Series NO was never submitted, so the stub's lookup fails and its fault arrives as
            // SoapException.
            Assert.Throws<SoapException>(() => service.getPrescribedPrescription("P1", "S1", "C1", "MF", "CAS-B", "NO", "1", Date));
        }

        /// <summary>
        /// The timeout fails the test instead of hanging if a Completed event never fires.
        /// </summary>
        [Fact(Timeout = 30000)]
        public async Task AsyncCallsHandTheirResultOrFaultToCompleted()
        {
            var submitted = new TaskCompletionSource<processPrescribedPrescriptionCompletedEventArgs>();
            // A TaskCompletionSource turns the Completed event into something the test can await.
            service.processPrescribedPrescriptionCompleted += (sender, e) => submitted.SetResult(e);
            service.processPrescribedPrescriptionAsync(Prescribed("AS", "1", "2026-03-10"), "state");
            var answer = await submitted.Task;
            Assert.Equal("<receipt series=\"AS\" no=\"1\" />", answer.Result);
            Assert.Equal("state", answer.UserState);

            var read = new TaskCompletionSource<getPrescribedPrescriptionCompletedEventArgs>();
            service.getPrescribedPrescriptionCompleted += (sender, e) => read.SetResult(e);
            service.getPrescribedPrescriptionAsync("P1", "S1", "C1", "MF", "CAS-B", "AS", "404", Date);
            // No AS 404 was ever submitted, so the fault is reported through the event's Error.
            Assert.IsType<SoapException>((await read.Task).Error);
        }
    }
}
