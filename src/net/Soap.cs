/*
 * Pulls parts out of a SOAP message held as bytes: the prefix bound to the envelope namespace, and
 * the inner XML of the body, header or envelope element. GetPrefix parses the XML and asks the
 * document's top-level nodes for that prefix. The three extractors call it, find the opening and
 * closing prefixed tags by text search in the upper-cased OuterXml, and slice out what lies
 * between. Every failure is caught and returned as null. The Async methods only run the matching
 * synchronous method on Task.Run.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using System.Xml;
using System.IO;

namespace com.galnotia.sw.core.system.net
{
    /// <summary>
    /// SOAP Lib
    /// </summary>
    public class Soap : BaseClass
    {
        /// <summary>
        /// Get soap Prefix
        /// </summary>
        /// <param name="SoapData">Or Stream</param>
        public static async Task<byte[]> GetPrefixAsync(byte[] SoapData, string NameSpace = "http://schemas.xmlsoap.org/soap/envelope/")
        {
            // The result, including null, passes through unchanged.
            return await Task.Run(() =>
            {
                return GetPrefix(SoapData, NameSpace);
            });
        }

        /// <summary>
        /// Get Soap Body
        /// </summary>
        /// <param name="SoapData">Or Stream</param>
        public static async Task<byte[]> GetBodyAsync(byte[] SoapData, string BodyTag = "body", string NameSpace = "http://schemas.xmlsoap.org/soap/envelope/")
        {
            return await Task.Run(() =>
            {
                return GetBody(SoapData, BodyTag, NameSpace);
            });
        }

        /// <summary>
        /// Get Soap Header
        /// </summary>
        /// <param name="SoapData">Or Stream</param>
        public static async Task<byte[]> GetHeaderAsync(byte[] SoapData, string BodyTag = "header", string NameSpace = "http://schemas.xmlsoap.org/soap/envelope/")
        {
            return await Task.Run(() =>
            {
                return GetHeader(SoapData, BodyTag, NameSpace);
            });
        }

        /// <summary>
        /// Get Soap Envelope
        /// </summary>
        /// <param name="SoapData">Or Stream</param>
        public async static Task<byte[]> GetEnvelopeAsync(byte[] SoapData, string BodyTag = "envelope", string NameSpace = "http://schemas.xmlsoap.org/soap/envelope/")
        {
            return await Task.Run(() =>
            {
                return GetEnvelope(SoapData, BodyTag, NameSpace);
            });
        }

        /// <summary>
        /// Get soap Prefix
        /// </summary>
        /// <param name="SoapData">Or Stream</param>
        public static byte[] GetPrefix(byte[] SoapData, string NameSpace = "http://schemas.xmlsoap.org/soap/envelope/")
        {
            try
            {
                var ReturnValue = string.Empty;
                using (var stream = new MemoryStream(SoapData))
                {
                    XmlDocument DOM = new XmlDocument();
                    // A null resolver keeps external entities and DTDs from being fetched while
                    // loading.
                    DOM.XmlResolver = null;
                    DOM.Load(stream);
                    // Only the document's direct children are asked, normally the XML declaration
                    // and the root element, so the namespace must be declared on the root element.
                    for (int I = 0; I < DOM.ChildNodes.Count; I++)
                    {
                        // AbsoluteUri normalises the namespace text before the lookup; a namespace
                        // bound without a prefix gives an empty string and is skipped.
                        ReturnValue = DOM.ChildNodes[I].GetPrefixOfNamespace(new Uri(NameSpace).AbsoluteUri);
                        if (ReturnValue != null && ReturnValue.Length > 0)
                        {
                            return Encoding.UTF8.GetBytes(ReturnValue);
                        }
                    }
                }
                // Null when no top-level node binds a prefix to the namespace, which makes the
                // extractors return null as well.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get Soap Body
        /// </summary>
        /// <param name="SoapData">Or Stream</param>
        public static byte[] GetBody(byte[] SoapData, string BodyTag = "body", string NameSpace = "http://schemas.xmlsoap.org/soap/envelope/")
        {
            try
            {
                //Get Prefix
                string Prefix = Encoding.UTF8.GetString(GetPrefix(SoapData, NameSpace));
                // A null prefix already makes GetString throw before this check, and the catch
                // below turns both cases into null.
                if (string.IsNullOrWhiteSpace(Prefix))
                {
                    throw new Exception("Could not load soap prefix");
                }
                using (var stream = new MemoryStream(SoapData))
                {
                    //Continue
                    XmlDocument DOM = new XmlDocument();
                    DOM.XmlResolver = null;
                    // The search runs on an upper-cased copy so tag case does not matter, while
                    // the slice is taken from the original OuterXml.
                    DOM.Load(stream);
                    //Get Start
                    int Start = DOM.OuterXml.ToUpper().IndexOf("<" + Prefix.ToUpper() + ":" + BodyTag.ToUpper());
                    //Get Content Start
                    int ContentStart = DOM.OuterXml.ToUpper().IndexOf(">", Start) + 1;
                    //Get End
                    int End = DOM.OuterXml.ToUpper().IndexOf("</" + Prefix.ToUpper() + ":" + BodyTag.ToUpper() + ">") - 1;
                    //Return Value
                    var ReturnValue = DOM.OuterXml.Substring(ContentStart, End - ContentStart + 1);
                    // For <s:Body><a/></s:Body> with prefix s: the open tag is at 0 and its '>' at
                    // 7, so ContentStart is 8; the close tag starts at 12, so End is 11 and the
                    // substring of length 4 is <a/>. An empty element gives an empty result, and a
                    // missing or self-closed tag makes IndexOf or Substring throw, which returns
                    // null.
                    return Encoding.UTF8.GetBytes(ReturnValue);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get Soap Header
        /// </summary>
        /// <param name="SoapData">Or Stream</param>
        public static byte[] GetHeader(byte[] SoapData, string BodyTag = "header", string NameSpace = "http://schemas.xmlsoap.org/soap/envelope/")
        {
            try
            {
                //Get Prefix
                string Prefix = Encoding.UTF8.GetString(GetPrefix(SoapData, NameSpace));
                // Same slicing as GetBody with the header tag; a message without a header returns
                // null.
                if (string.IsNullOrWhiteSpace(Prefix))
                {
                    throw new Exception("Could not load soap prefix");
                }
                using (var stream = new MemoryStream(SoapData))
                {
                    //Continue
                    XmlDocument DOM = new XmlDocument();
                    DOM.XmlResolver = null;
                    DOM.Load(stream);
                    //Get Start
                    int Start = DOM.OuterXml.ToUpper().IndexOf("<" + Prefix.ToUpper() + ":" + BodyTag.ToUpper());
                    //Get Content Start
                    int ContentStart = DOM.OuterXml.ToUpper().IndexOf(">", Start) + 1;
                    //Get End
                    int End = DOM.OuterXml.ToUpper().IndexOf("</" + Prefix.ToUpper() + ":" + BodyTag.ToUpper() + ">") - 1;
                    //Return Value
                    var ReturnValue = DOM.OuterXml.Substring(ContentStart, End - ContentStart + 1);
                    return Encoding.UTF8.GetBytes(ReturnValue);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Get Soap Envelope
        /// </summary>
        /// <param name="SoapData">Or Stream</param>
        public static byte[] GetEnvelope(byte[] SoapData, string BodyTag = "envelope", string NameSpace = "http://schemas.xmlsoap.org/soap/envelope/")
        {
            try
            {
                //Get Prefix
                string Prefix = Encoding.UTF8.GetString(GetPrefix(SoapData, NameSpace));
                if (string.IsNullOrWhiteSpace(Prefix))
                {
                    throw new Exception("Could not load soap prefix");
                }
                using (var stream = new MemoryStream(SoapData))
                {
                    //Continue
                    XmlDocument DOM = new XmlDocument();
                    DOM.XmlResolver = null;
                    DOM.Load(stream);
                    //Get Start
                    int Start = DOM.OuterXml.ToUpper().IndexOf("<" + Prefix.ToUpper() + ":" + BodyTag.ToUpper());
                    //Get Content Start
                    int ContentStart = DOM.OuterXml.ToUpper().IndexOf(">", Start) + 1;
                    //Get End
                    int End = DOM.OuterXml.ToUpper().IndexOf("</" + Prefix.ToUpper() + ":" + BodyTag.ToUpper() + ">") - 1;
                    //Return Value
                    var ReturnValue = DOM.OuterXml.Substring(ContentStart, End - ContentStart + 1);
                    // With the envelope tag this returns the envelope's inner XML, its header and
                    // body, not the envelope element itself.
                    return Encoding.UTF8.GetBytes(ReturnValue);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
