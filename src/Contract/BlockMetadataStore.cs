using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MelvaTix.WordAddIn.Contract
{
    /// <summary>
    /// The tag on a block's control and the XML of the part holding the records.
    /// </summary>
    public static class BlockMetadataStore
    {
        private const string TagPrefix = "MelvaTix:";
        private static readonly XNamespace Ns = "urn:melvatix:wordaddin:1";

        public static string TagFor(string id)
        {
            return TagPrefix + id;
        }

        public static string IdFromTag(string tag)
        {
            if (tag == null || !tag.StartsWith(TagPrefix, System.StringComparison.Ordinal)) return null;
            return tag.Substring(TagPrefix.Length);
        }

        public static string ToXml(IList<BlockMetadata> blocks)
        {
            // Null values are left out and read back as null.
            return new XElement(Ns + "blocks", blocks.Select(b => new XElement(Ns + "block",
                new XAttribute("id", b.Id ?? ""),
                Optional("product", b.Product),
                Optional("model", b.Model),
                Optional("relativeModel", b.RelativeModel),
                Optional("modelUtc", b.ModelUtc),
                Optional("hash", b.Hash),
                Optional("engineVersion", b.EngineVersion),
                Optional("insertedUtc", b.InsertedUtc)))).ToString();
        }

        /// <summary>
        /// Malformed XML throws; the caller decides what that means.
        /// </summary>
        public static IList<BlockMetadata> FromXml(string xml)
        {
            return XElement.Parse(xml).Elements(Ns + "block").Select(e => new BlockMetadata
            {
                Id = (string)e.Attribute("id"),
                Product = (string)e.Attribute("product"),
                Model = (string)e.Attribute("model"),
                RelativeModel = (string)e.Attribute("relativeModel"),
                ModelUtc = (string)e.Attribute("modelUtc"),
                Hash = (string)e.Attribute("hash"),
                EngineVersion = (string)e.Attribute("engineVersion"),
                InsertedUtc = (string)e.Attribute("insertedUtc")
            }).ToList();
        }

        private static XAttribute Optional(string name, string value)
        {
            return value == null ? null : new XAttribute(name, value);
        }
    }
}
