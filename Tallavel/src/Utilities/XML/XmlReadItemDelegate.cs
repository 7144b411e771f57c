// ReSharper disable once CheckNamespace

namespace Tallavel.Utilities.XML
{
    /// <summary>
    /// Callback that reads one XML item from the reader.
    /// </summary>
    public delegate void XmlReadItemDelegate(SpiceXmlReader reader);
}
