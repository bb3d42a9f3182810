using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace utilities
{
    /// <summary>
    /// Reads the signed manifests of the update backend. A manifest is an enveloping XML signature
    /// (see xmlhelper.SignatureHeader): the content sits in the Object "WindowsManifest" that the
    /// signature references, and KeyInfo carries the signing certificate.
    /// </summary>
    public static class UpdateChecker
    {
        private const string SignedObjectId = "WindowsManifest";
        private const string CompanyName = "Torritix";

        /// <summary>
        /// True when the BIOS supports the SOS (its caps for Excalibur preboot, asked through
        /// SystemHelper over WMI). False when the BIOS can't be asked.
        /// </summary>
        public static bool isSupported()
        {
            try
            {
                SystemHelper.SystemHelperFactory factory = SystemHelper.SystemHelperFactory.Instance;
                factory.Initializer(true);
                return factory.BiosInterop.IsSupportExcaliburPreboot();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("UpdateChecker.isSupported: the BIOS can't be asked: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the file is a manifest signed with the company's certificate and unchanged.
        /// </summary>
        public static bool verifyManifest(string file)
        {
            return GetSignedManifestContentNode(file) != null;
        }

        /// <summary>
        /// Verifies the manifest's signature and signer and returns its signed content as a
        /// document (the content's root is the document element); null when the file is missing,
        /// unsigned, tampered or signed by anyone else.
        /// </summary>
        public static XmlNode GetSignedManifestContentNode(string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    LogWrapper.Logger.Error("GetSignedManifestContentNode file doesn't exist: " + file);
                    return null;
                }
                XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                doc.Load(file);

                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    LogWrapper.Logger.Error("GetSignedManifestContentNode no single signature: " + file);
                    return null;
                }
                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)signatures[0]);

                // The signature must cover the content object itself.
                bool coversContent = signedXml.SignedInfo.References.Count == 1
                    && ("#" + SignedObjectId).Equals(((Reference)signedXml.SignedInfo.References[0]).Uri);
                X509Certificate2 signer = null;
                foreach (KeyInfoClause clause in signedXml.KeyInfo)
                {
                    KeyInfoX509Data x509 = clause as KeyInfoX509Data;
                    if (x509 != null && x509.Certificates != null && x509.Certificates.Count > 0)
                    {
                        signer = new X509Certificate2((X509Certificate)x509.Certificates[0]);
                        break;
                    }
                }
                if (!coversContent || signer == null || !signedXml.CheckSignature(signer, true) || !IsCompanyCertificate(signer))
                {
                    LogWrapper.Logger.Error("GetSignedManifestContentNode signature check failed: " + file);
                    return null;
                }

                foreach (DataObject obj in signedXml.Signature.ObjectList)
                {
                    if (SignedObjectId.Equals(obj.Id))
                    {
                        foreach (XmlNode node in obj.Data)
                        {
                            if (node.NodeType == XmlNodeType.Element)
                            {
                                XmlDocument content = new XmlDocument { XmlResolver = null };
                                content.AppendChild(content.ImportNode(node, true));
                                return content;
                            }
                        }
                    }
                }
                LogWrapper.Logger.Error("GetSignedManifestContentNode no content: " + file);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetSignedManifestContentNode failed: " + file + " " + e);
            }
            return null;
        }

        /// <summary>
        /// The certificate chains to a trusted root and names the company as its organisation.
        /// </summary>
        internal static bool IsCompanyCertificate(X509Certificate2 cert)
        {
            string organization = null;
            foreach (string part in cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n'))
            {
                string rdn = part.Trim();
                if (rdn.StartsWith("O=", StringComparison.Ordinal))
                {
                    organization = rdn.Substring(2).Trim('"', ' ');
                }
            }
            if (organization == null || !organization.StartsWith(CompanyName, StringComparison.Ordinal))
            {
                LogWrapper.Logger.Error("Certificate isn't the company's: " + cert.Subject);
                return false;
            }
            using (X509Chain chain = new X509Chain())
            {
                bool trusted = chain.Build(cert);
                LogWrapper.Logger.ErrorIf(trusted, "Certificate chain isn't trusted: " + cert.Subject);
                return trusted;
            }
        }
    }
}
