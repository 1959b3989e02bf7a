// Stand-in for the publishing host's common library (SyveTia.Common.Xml.Resolver): the uri mapper
// interface, the mappers and the resolver that the adapter calls, and the host's own uri table.
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;

namespace SyveTia.Common.Xml.Resolver
{
    public interface IUriMapper
    {
        /// <summary>
        /// Null when it maps nothing.
        /// </summary>
        Uri MapUri(string uriToMapAsString);

        /// <summary>
        /// Empty when it maps nothing.
        /// </summary>
        List<Uri> PossibleMappedUris(string uriToMapAsString);
    }

    /// <summary>
    /// The host's own uri mapper: a table of uris to locations.
    /// </summary>
    public class UriTableMapper : IUriMapper
    {
        private Dictionary<string, Uri> mTable = new Dictionary<string, Uri>(StringComparer.Ordinal);

        public void Add(string pUri, Uri pLocation)
        {
            mTable[pUri] = pLocation;
        }

        public Uri MapUri(string uriToMapAsString)
        {
            Uri lLocation;
            mTable.TryGetValue(uriToMapAsString, out lLocation);
            return lLocation;
        }

        public List<Uri> PossibleMappedUris(string uriToMapAsString)
        {
            Uri lLocation = MapUri(uriToMapAsString);
            return lLocation == null ? new List<Uri>() : new List<Uri> { lLocation };
        }
    }

    /// <summary>
    /// Maps "scheme:rest" to rest under the location that the base mapper gives for "scheme:",
    /// else hands on the base mapper's own answer.
    /// </summary>
    public class UriReplaceSchemeMapper : IUriMapper
    {
        private IUriMapper mBaseMapper;

        public UriReplaceSchemeMapper(IUriMapper pBaseMapper)
        {
            mBaseMapper = pBaseMapper;
        }

        public Uri MapUri(string uriToMapAsString)
        {
            int lColon = uriToMapAsString.IndexOf(':');
            Uri lLocation = lColon > 0 ? mBaseMapper.MapUri(uriToMapAsString.Substring(0, lColon + 1)) : null;
            if (lLocation != null)
            {
                return new Uri(lLocation, uriToMapAsString.Substring(lColon + 1));
            }
            return mBaseMapper.MapUri(uriToMapAsString);
        }

        public List<Uri> PossibleMappedUris(string uriToMapAsString)
        {
            Uri lLocation = MapUri(uriToMapAsString);
            return lLocation == null ? new List<Uri>() : new List<Uri> { lLocation };
        }
    }

    /// <summary>
    /// Resolves a uri to the mapper's answer where there is one, else as usual.
    /// </summary>
    public class MappingUrlResolver : XmlUrlResolver
    {
        private IUriMapper mMapper;

        public MappingUrlResolver(IUriMapper pMapper, ICredentials pCredentials)
        {
            mMapper = pMapper;
            Credentials = pCredentials;
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            Uri lMapped = mMapper.MapUri(relativeUri);
            if (lMapped != null)
            {
                return lMapped;
            }
            return base.ResolveUri(baseUri, relativeUri);
        }
    }
}
