// Stand-in for Office's shared library (Microsoft.Office.Core): ribbon interfaces, custom XML parts, language settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID
    {
        msoLanguageIDUI = 2
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public class LanguageSettings
    {
        // Word's parameterised LanguageID property, read through its accessor.
        public int get_LanguageID(MsoAppLanguageID Id)
        {
            // The Id argument is ignored and the current thread's UI culture is returned. Office
            // instead reports the language of its own user interface, which can differ from the
            // thread culture.
            return CultureInfo.CurrentUICulture.LCID;
        }
    }

    public class CustomXMLPart
    {
        private readonly CustomXMLParts owner;

        internal CustomXMLPart(CustomXMLParts owner, string xml, string id)
        {
            this.owner = owner;
            NamespaceURI = XElement.Parse(xml).Name.NamespaceName;
            XML = xml;
            Id = id ?? Guid.NewGuid().ToString("B").ToUpperInvariant();
        }

        public string Id { get; private set; }
        public string NamespaceURI { get; private set; }
        public string XML { get; private set; }

        public void Delete()
        {
            owner.Items.Remove(this);
            owner.Changed();
        }
    }

    public class CustomXMLParts : IEnumerable<CustomXMLPart>
    {
        internal readonly List<CustomXMLPart> Items = new List<CustomXMLPart>();
        internal readonly Action Changed;

        internal CustomXMLParts(Action changed)
        {
            Changed = changed;
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public CustomXMLPart this[int index]
        {
            get { return Items[index - 1]; }
        }

        public CustomXMLPart Add(string xml)
        {
            CustomXMLPart part = new CustomXMLPart(this, xml, null);
            Items.Add(part);
            Changed();
            return part;
        }

        internal void Load(string xml, string id)
        {
            Items.Add(new CustomXMLPart(this, xml, id));
        }

        public IEnumerator<CustomXMLPart> GetEnumerator()
        {
            return new List<CustomXMLPart>(Items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
