/*
 * Sends one call to the GetData operation of a SOAP 1.1 service and returns the text of its
 * result. The method name and the parameter string go into the request body as child elements, and
 * the envelope is posted with the matching SOAPAction header. The calling thread blocks until the
 * reply arrives or the Timeout passes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace PresenzeService
{
    /// <summary>
    /// Client of the company's PresenzeService web service (SOAP 1.1, namespace
    /// http://tempuri.org/). A transport error, a timeout or a SOAP fault throws.
    /// </summary>
    public class PresenzeService
    {
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace tempuri = "http://tempuri.org/";

        public string Url { get; set; }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int Timeout { get; set; } = 100000;

        public string GetData(string metodo, string parametri)
        {
            var envelope = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
                new XElement(soap + "Body",
                    new XElement(tempuri + "GetData",
                        new XElement(tempuri + "metodo", metodo),
                        new XElement(tempuri + "parametri", parametri))));
            // A new HttpClient is made for each call, so a changed Timeout takes effect on the
            // next call.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Timeout) })
            using (var request = new HttpRequestMessage(HttpMethod.Post, Url))
            {
                request.Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
                request.Headers.Add("SOAPAction", "\"http://tempuri.org/GetData\"");
                using (var response = client.SendAsync(request).GetAwaiter().GetResult())
                {
                    // The body is parsed before the status check, so a fault sent with an error
                    // status throws its faultstring; a body that is not XML throws while parsing.
                    var body = XDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    var fault = body.Descendants(soap + "Fault").FirstOrDefault();
                    if (fault != null)
                        throw new Exception((string)fault.Element("faultstring"));
                    response.EnsureSuccessStatusCode();
                    // Throws when the reply has no GetDataResult element.
                    return (string)body.Descendants(tempuri + "GetDataResult").First();
                }
            }
        }
    }
}
