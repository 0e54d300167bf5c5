/*
 * Takes a SOAP envelope apart with Soap and checks each piece: the namespace prefix, the inner
 * content of Header and of Body, and the Envelope's inner content.
 */
using System.Text;
using System.Threading.Tasks;
using com.galnotia.sw.core.system.net;
using Xunit;

namespace com.galnotia.sw.core.system.tests
{
    public class SoapTests
    {
        private static readonly byte[] Message = Encoding.UTF8.GetBytes(
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header><h>1</h></s:Header><s:Body><b>2</b></s:Body></s:Envelope>");

        [Fact]
        public async Task TakesMessageApart()
        {
            Assert.Equal("s", Encoding.UTF8.GetString(await Soap.GetPrefixAsync(Message)));
            Assert.Equal("<b>2</b>", Encoding.UTF8.GetString(Soap.GetBody(Message)));
            Assert.Equal("<h>1</h>", Encoding.UTF8.GetString(await Soap.GetHeaderAsync(Message)));
            Assert.Equal("<s:Header><h>1</h></s:Header><s:Body><b>2</b></s:Body>", Encoding.UTF8.GetString(Soap.GetEnvelope(Message)));
            // An unprefixed envelope without the SOAP namespace yields null rather than a body.
            Assert.Null(Soap.GetBody(Encoding.UTF8.GetBytes("<Envelope><Body>2</Body></Envelope>")));
        }
    }
}
