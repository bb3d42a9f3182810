/*
 * Builds an XML Signature skeleton as an XDocument: a Signature element in the XML
 * digital-signature namespace holding SignedInfo with canonicalization, signature and
 * reference/digest method entries, plus empty DigestValue, SignatureValue and KeyInfo elements and
 * an Object whose Id matches the reference.
 */
using System.Xml.Linq;

namespace xmlhelper
{
    public class SignatureHeader
    {
        // Exclusive XML canonicalization
        private const string CanonicalizationAlgorithm = "http://www.w3.org/2001/10/xml-exc-c14n#";
        /// <summary>
        /// The rsa-sha1 and sha1 identifiers are used only when Build is called with sha256 set to
        /// false.
        /// </summary>
        private const string SignatureAlgorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        private const string SignatureAlgorithm_sha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        private const string DigestAlgorithm = "http://www.w3.org/2000/09/xmldsig#sha1";
        private const string DigestAlgorithm_Sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";

        /// <summary>
        /// Default reference target, used when Build receives a null or empty reference.
        /// </summary>
        private const string SignatureURI = "WindowsManifest";

        private const string Namespace = "http://www.w3.org/2000/09/xmldsig#";

        // The version of XML
        private const string XML_Version = "1.0";
        // The character encoding used by your XML
        private const string XML_Encoding = "utf-8";

        // Signature
        private const string TAG_SignatureWrapper = "Signature";

        //SignedInfo
        private const string TAG_SignedInfoWrapper = "SignedInfo";
        // SignatureMethod
        private const string TAG_SignatureMethod = "SignatureMethod";

        // CanonicalizationMethod
        private const string TAG_CanonicalizationMethod = "CanonicalizationMethod";

        // Reference
        private const string TAG_Reference = "Reference";
        // DigestMethod
        private const string TAG_DigestMethod = "DigestMethod";

        /// <summary>
        /// to build header of signature
        /// </summary>
        /// <returns>new object</returns>
        public static XDocument Build(string reference = null, bool sha256 = true)
        {
            // The same value appears twice, prefixed with # as the Reference URI and bare as the
            // Object Id, so the reference points at that Object; for example reference "Payload"
            // gives URI "#Payload" and Id "Payload".
            string uri = SignatureURI;
            if (!string.IsNullOrEmpty(reference))
            {
                uri = reference;
            }

            var sigAlgorithm = SignatureAlgorithm;
            var digAlgorithm = DigestAlgorithm;
            // The signature and digest algorithms switch together, so the two can't be mixed.
            if (sha256)
            {
                sigAlgorithm = SignatureAlgorithm_sha256;
                digAlgorithm = DigestAlgorithm_Sha256;
            }
            XNamespace digNamespace = XNamespace.Get(Namespace);
            XDocument doc = new XDocument(new XDeclaration(XML_Version, XML_Encoding, null));
            XElement signatureElement = new XElement(digNamespace + TAG_SignatureWrapper);
            XElement signedInfoElement = new XElement(digNamespace + TAG_SignedInfoWrapper,
                new XElement(digNamespace + TAG_CanonicalizationMethod, new XAttribute("Algorithm", CanonicalizationAlgorithm)),
                new XElement(digNamespace + TAG_SignatureMethod, new XAttribute("Algorithm", sigAlgorithm)),
                new XElement(digNamespace + TAG_Reference, new XAttribute("URI", "#" + uri),
                    new XElement(digNamespace + TAG_DigestMethod, new XAttribute("Algorithm", digAlgorithm)),
                    new XElement(digNamespace + "DigestValue")
                )
            );
            // DigestValue, SignatureValue, KeyInfo and Object are all left empty; this method
            // computes no digest or signature.
            XElement sigValue = new XElement(digNamespace + "SignatureValue");
            XElement keyInfo = new XElement(digNamespace + "KeyInfo");
            XElement signObj = new XElement(digNamespace + "Object", new XAttribute("Id", uri));

            // Children are added in the order SignedInfo, SignatureValue, KeyInfo, Object, which
            // is the order the XML Signature schema requires.
            signatureElement.Add(signedInfoElement);
            signatureElement.Add(sigValue);
            signatureElement.Add(keyInfo);
            signatureElement.Add(signObj);
            doc.Add(signatureElement);

            return doc;
        }
    }
}
