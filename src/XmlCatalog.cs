/*
 * Maps DTD public identifiers to system URIs read from catalog.xml files under the adapter's
 * script entry paths, layered over another IUriMapper. The constructor loads all catalogs once.
 * MapUri and PossibleMappedUris translate a known public id to its system URI and hand that to the
 * base mapper for further mapping; any other string goes straight to the base mapper.
 */
using System;
using System.Collections.Generic;
using SyveTia.Common.Xml.Resolver;
using System.Xml;
using System.Xml.XPath;
using System.IO;

namespace SyveTia.Publish.Adapters.Helper
{
    // Creates new xml catalog for each script in the helper dir
    class XmlCatalog : IUriMapper
    {
        private IUriMapper _BaseUriMapper;
        private Dictionary<string, Uri> _PublicToSystem;
        /// <summary>
        /// Catalog elements must be in this namespace; the wwxmlcatalog prefix is bound only for
        /// the XPath query, so catalog files may use any prefix or a default namespace.
        /// </summary>
        public static readonly string NamespaceUri = "urn:SyveTia-XmlToolAdapter-Xml-Catalog-Schema";

        public XmlCatalog(HelperAdapter pHelperAdapter, IUriMapper pBaseUriMapper)
        {
            _BaseUriMapper = pBaseUriMapper;
            // Ordinal comparison makes public id lookups case-sensitive and exact.
            _PublicToSystem = new Dictionary<string, Uri>(StringComparer.Ordinal);

            foreach (string path in pHelperAdapter.GetScriptEntryPaths(new string[] { "catalog.xml" }))
            {
                // A listed path whose file does not exist is skipped.
                if (File.Exists(path))
                {
                    _fReadCatalog(path);
                }
            }
        }

        private void _fReadCatalog(string pPath)
        {
            XmlReaderSettings lSettings = new XmlReaderSettings();
            using (XmlReader lReader = XmlReader.Create(pPath, lSettings))
            {
                XPathDocument lDocument = new XPathDocument(lReader, XmlSpace.Default);
                // XPathDocument has already loaded the whole file, so closing the reader early
                // does not affect navigation.
                lReader.Close();
                XPathNavigator lNavigator = lDocument.CreateNavigator();
                XmlNamespaceManager lNamespaces = new XmlNamespaceManager(new NameTable());
                lNamespaces.AddNamespace("wwxmlcatalog", XmlCatalog.NamespaceUri);

                XPathNodeIterator iterator = lNavigator.Select("/wwxmlcatalog:XmlCatalog/wwxmlcatalog:DTD", lNamespaces);
                while (iterator.MoveNext())
                {
                    XPathNavigator attributes = iterator.Current.Clone();
                    // A DTD element without attributes adds nothing; unknown attributes are
                    // ignored, and a repeated one keeps its last value.
                    if (attributes.MoveToFirstAttribute())
                    {
                        string lPublicId = null;
                        string lSystemUri = null;
                        do
                        {
                            if (string.Compare(attributes.Name, "public-id", StringComparison.Ordinal) == 0)
                            {
                                lPublicId = attributes.Value;
                            }
                            else if (string.Compare(attributes.Name, "system-uri", StringComparison.Ordinal) == 0)
                            {
                                lSystemUri = attributes.Value;
                            }
                        } while (attributes.MoveToNextAttribute());

                        // Both attributes must be present and non-empty, or the entry is dropped.
                        if (!string.IsNullOrEmpty(lPublicId) && !string.IsNullOrEmpty(lSystemUri))
                        {
                            // new Uri throws UriFormatException for a relative or malformed
                            // string, so only absolute system URIs are stored.
                            try
                            {
                                // The first entry for a public id keeps it; a repeat across or
                                // within catalogs is ignored.
                                _PublicToSystem.TryAdd(lPublicId, new Uri(lSystemUri));
                            }
                            catch (UriFormatException)
                            {
                                // bad url in script's catalog, just drop it and its public id on the floor.
                            }
                        }
                    }
                }
            }
        }

        public List<Uri> PossibleMappedUris(string uriToMapAsString)
        {
            List<Uri> lMapped = new List<Uri>();
            if (_PublicToSystem.ContainsKey(uriToMapAsString))
            {
                Uri lSystemUri = _PublicToSystem[uriToMapAsString];
                List<Uri> lBaseMapped = _BaseUriMapper.PossibleMappedUris(lSystemUri.OriginalString);
                // An empty list from the base mapper means no further mapping, so the catalog's
                // system URI becomes the single result.
                if (lBaseMapped.Count > 0)
                {
                    lMapped.AddRange(lBaseMapped);
                }
                else
                {
                    lMapped.Add(lSystemUri);
                }
            }
            else
            {
                // A string that is not a known public id goes only to the base mapper, so the
                // catalog is applied at most once per call.
                lMapped = _BaseUriMapper.PossibleMappedUris(uriToMapAsString);
            }
            return lMapped;
        }


        public Uri MapUri(string uriToMapAsString)
        {
            Uri lMapped;
            if (_PublicToSystem.ContainsKey(uriToMapAsString))
            {
                // match for public :: system-uri
                lMapped = _PublicToSystem[uriToMapAsString];
                // recurse over our system url to see if we can [optionally] map it further
                Uri uriMapped = _BaseUriMapper.MapUri(lMapped.OriginalString);
                // A null from the base mapper keeps the catalog's system URI; the branch below
                // returns whatever the base mapper returns, null included.
                if (uriMapped != null)
                {
                    lMapped = uriMapped;
                }
            }
            else
            {
                // no match, recurse
                lMapped = _BaseUriMapper.MapUri(uriToMapAsString);
            }
            return lMapped;
        }
    }
}
