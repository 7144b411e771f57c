/*
 * Wraps an XmlReader so XML can be read forward-only and leniently: whitespace and comments are
 * stepped over, an empty element without attributes or one carrying xsi:nil counts as null, and
 * mismatched or missing tags are mostly passed over quietly instead of throwing. Element readers
 * follow one sequence: SkipNull, then ReadStartElement, then the content, then ReadEndElement.
 * Attribute readers move onto the attribute, take its value and advance with ReadNextNode. Object
 * readers deserialize the current element with an XmlSerializer from XmlSerializerCache, and typed
 * readers convert text through SafeValue. Every standard reader member forwards to the wrapped
 * reader, while Read and Skip also keep element and attribute counters. The constructor records
 * the first element's name and depth, so callers can use IsStartNodeEndElementOrOutside to tell
 * when they have left it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Tallavel.Utilities.Api;

namespace Tallavel.Utilities.XML
{
    public class SpiceXmlReader : XmlReader
    {
        /// <summary>
        /// Convenience overload that throws away the information on whether a new wrapper was made.
        /// </summary>
        public static SpiceXmlReader GetOrCreateSpiceXmlReader(XmlReader reader)
        {
            bool created = false;
            return GetOrCreateSpiceXmlReader(reader, out created);
        }

        /// <summary>
        /// Reuses the argument when it already is a SpiceXmlReader, so no second layer is added and
        /// its counters and start node stay unchanged. Otherwise it builds a new wrapper, whose
        /// constructor advances the reader to its first element. created is true only in that
        /// second case, and closing or disposing such a new wrapper also closes the reader that was
        /// passed in.
        /// </summary>
        public static SpiceXmlReader GetOrCreateSpiceXmlReader(XmlReader reader, out bool created)
        {
            var spiceReader = reader as SpiceXmlReader;
            if (spiceReader != null)
            {
                created = false;
                return spiceReader;
            }

            created = true;
            return CreateSpiceXmlReader(reader);
        }

        public static SpiceXmlReader CreateSpiceXmlReader(XmlReader xmlReader)
        {
            return new SpiceXmlReader(xmlReader);
        }

        /// <summary>
        /// Comments are treated as whitespace here, so every method that skips whitespace through
        /// NodeTypeIsWhitespace also steps over comments.
        /// </summary>
        public static bool IsNodeTypeWhitespace(XmlNodeType nodeType)
        {
            return nodeType == XmlNodeType.Whitespace || nodeType == XmlNodeType.SignificantWhitespace || nodeType == XmlNodeType.Comment;
        }

        public XmlReader XmlReader { get; private set; }

        /// <summary>
        /// Goes up by one for each successful ReadAttributeValue, and also when Read leaves an
        /// attribute node. It is reset to zero whenever ReadElementCount is assigned.
        /// </summary>
        public int ReadAttributeCount { get; private set; }

        /// <summary>
        /// Net element nesting as seen through this wrapper's Read and Skip: leaving a start tag
        /// adds one and leaving an end tag subtracts one. Reading
        /// &lt;a&gt;&lt;b&gt;x&lt;/b&gt;&lt;/a&gt; node by node from zero gives 1, 2, 2, 1, 0.
        /// Nodes that XmlSerializer consumes pass through the wrapped reader and are not counted.
        /// </summary>
        public int ReadElementCount
        {
            get { return _readElementCount; }
            private set
            {
                _readElementCount = value;
                // Every change to the element count restarts the attribute tally, including the
                // paired increment and decrement in Skip.
                ReadAttributeCount = 0;
            }
        }

        /// <summary>
        /// Captured once in the constructor, from the node the wrapped reader stands on after the
        /// initial positioning. Together with StartNodeDepth, it identifies the element this
        /// wrapper was created on.
        /// </summary>
        internal string StartNodeName { get; private set; }

        internal int StartNodeDepth { get; private set; }

        /// <summary>
        /// Matches on the qualified Name and on Depth, so an element with the same name nested at
        /// another depth does not count as the start node.
        /// </summary>
        public bool IsStartNode
        {
            get
            {
                return NodeType == XmlNodeType.Element &&
                       Name == StartNodeName &&
                       Depth == StartNodeDepth;
            }
        }

        public bool IsStartNodeEndElement
        {
            get
            {
                return NodeType == XmlNodeType.EndElement &&
                       Name == StartNodeName &&
                       Depth == StartNodeDepth;
            }
        }

        /// <summary>
        /// True at end of file, when there is no current node, on the start element's end tag, or
        /// above the start element's depth. False on the start element itself and anywhere inside
        /// it. The start-node test runs before the depth test. A sibling at the start depth with a
        /// different name falls through to false, because only a Depth below StartNodeDepth counts
        /// as outside.
        /// </summary>
        public bool IsStartNodeEndElementOrOutside()
        {
            if (EOF)
            {
                return true;
            }

            if (NodeType == XmlNodeType.None)
            {
                return true;
            }

            if (IsStartNode)
            {
                return false;
            }

            if (IsStartNodeEndElement)
            {
                return true;
            }

            if (Depth < StartNodeDepth)
            {
                return true;
            }

            return false;
        }

        public bool CancelRead { get; set; }

        public bool NodeTypeIsWhitespace
        {
            get { return IsNodeTypeWhitespace(NodeType); }
        }


        /// <summary>
        /// Unwraps any chain of SpiceXmlReader, so XmlReader always refers to a reader of another
        /// type and every forwarded call goes down exactly one level.
        /// </summary>
        public SpiceXmlReader(XmlReader xmlReader)
        {
            while (xmlReader is SpiceXmlReader)
            {
                xmlReader = ((SpiceXmlReader)xmlReader).XmlReader;
            }

            XmlReader = xmlReader;

            try
            {
                // A fresh reader has NodeType None and needs one Read before it has a current
                // node. An XML declaration found after that is stepped over as well.
                if (XmlReader.NodeType == XmlNodeType.None)
                {
                    XmlReader.Read();
                }
                if (XmlReader.NodeType == XmlNodeType.XmlDeclaration)
                {
                    XmlReader.Read();
                }

                // Moves on to the first element. If that element is empty and counts as null, it
                // is skipped, so the start node recorded below can be the node that follows it.
                SkipNull();
            }

            catch (Exception ex)
            {
                // Failures during positioning are reported to telemetry and are not rethrown.
                // Construction still completes, and the start node is taken from wherever the
                // reader stopped.
                TelemetryApi.Instance.SendException(ex);
            }
            
            // Read from the unwrapped reader, the same object this wrapper forwards to, after all
            // the positioning above.
            StartNodeName = xmlReader.Name;
            StartNodeDepth = xmlReader.Depth;
        }

        /// <summary>
        /// Returns true when there is no value to read: at end of file, or on an empty element that
        /// has no attributes or carries xsi:nil, which is then skipped. An empty element with other
        /// attributes, such as &lt;a id="1"/&gt;, returns false so its attributes can still be
        /// read.
        /// </summary>
        public bool SkipNull()
        {
            SkipToElement();
            if (IsEmptyElement)
            {
                // Only a nil attribute in the XML Schema instance namespace qualifies, not a plain
                // nil attribute, and its value is not checked. MoveToAttribute leaves the reader
                // on that attribute before Skip runs.
                if (!HasAttributes || MoveToAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance"))
                {
                    Skip();
                    return true;
                }
            }

            if (EOF)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Advances until the current node is an element or the input ends, and returns whether it
        /// stopped on an element. Whitespace and comments go through SkipWhitespace. Any other
        /// node, including text and end tags, is passed with Skip.
        /// </summary>
        public bool SkipToElement()
        {
            while (!EOF && NodeType != XmlNodeType.Element)
            {
                if (!SkipWhitespace())
                {
                    // A reader with no current node gets one Read. If it still has none, the loop
                    // stops instead of spinning.
                    if (NodeType == XmlNodeType.None)
                    {
                        Read();
                        if (NodeType == XmlNodeType.None)
                        {
                            break;
                        }
                        continue;
                    }

                    Skip();
                }
            }

            return NodeType == XmlNodeType.Element;
        }

        /// <summary>
        /// Uses the root attribute's ElementName and Namespace as the expected name and namespace.
        /// </summary>
        public bool ValidateNode(XmlRootAttribute rootAttribute)
        {
            return ValidateNode(rootAttribute.ElementName, rootAttribute.Namespace);
        }

        /// <summary>
        /// Passing neither value fails. The name is compared case-sensitively with LocalName and
        /// the namespace case-insensitively with NamespaceURI, each only when it is supplied. For
        /// example, ("Item", "URN:X") matches Item in namespace urn:x but not item.
        /// </summary>
        public bool ValidateNode(string nodeName = null, string ns = null)
        {
            if (string.IsNullOrEmpty(nodeName) && string.IsNullOrEmpty(ns))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(nodeName) && string.Compare(nodeName, LocalName, false) != 0)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(ns) && string.Compare(ns, NamespaceURI, true) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When name is given and differs from the current element, that element is treated as a
        /// wrapper: the reader steps inside, deserializes with name as the root, then consumes the
        /// wrapper's end tag. On &lt;Items&gt;&lt;Item&gt;…&lt;/Item&gt;&lt;/Items&gt; with name
        /// "Item", the result is the Item object and the reader ends past &lt;/Items&gt;. When name
        /// is null, the current element is always entered, and its content is deserialized with the
        /// type's default root.
        /// </summary>
        public object ReadElementAsObject(Type valueType, string name = null, Type[] extraTypes = null)
        {
            if (SkipNull())
            {
                return null;
            }

            object value;
            bool readEndElement = false;

            try
            {
                if (LocalName != name)
                {
                    ReadStartElement();
                    if (NodeType == XmlNodeType.Element)
                    {
                        MoveToContent();
                    }

                    // Set only after the step inside has succeeded. Any exception in this block is
                    // swallowed, which leaves this false so no end tag is consumed later.
                    readEndElement = true;
                }
            }
            catch
            {}

            if (!string.IsNullOrEmpty(name))
            {
                var rootAttribute = new XmlRootAttribute(name);
                value = ReadElementAsObject(valueType, rootAttribute, extraTypes);
            }
            else
            {
                // Without a name there is no root override, so the serializer expects the type's
                // own root element.
                var deserializer = XmlSerializerCache.Create(valueType, null, extraTypes);
                value = ReadElementAsObject(valueType, deserializer, extraTypes);
            }

            if (readEndElement)
            {
                ReadEndElement();
            }

            return value;
        }

        /// <summary>
        /// Gets a serializer that expects rootAttribute as the root element and deserializes the
        /// current element with it. Nil or empty elements return null before XmlSerializerCache is
        /// consulted.
        /// </summary>
        public object ReadElementAsObject(Type valueType, XmlRootAttribute rootAttribute, Type[] extraTypes = null)
        {
            if (SkipNull())
            {
                return null;
            }

            var deserializer = XmlSerializerCache.Create(valueType, rootAttribute, extraTypes);
            return ReadElementAsObject(valueType, deserializer, extraTypes, rootAttribute);
        }

        /// <summary>
        /// Every object reader ends here. The serializer reads from the wrapped reader directly, so
        /// the nodes it consumes never pass through this class's Read and leave the counters
        /// unchanged. ReadElementCount is only raised from zero to one beforehand.
        /// </summary>
        internal object ReadElementAsObject(Type valueType, XmlSerializer deserializer, Type[] extraTypes = null, 
            XmlRootAttribute rootAttribute = null)
        {
            if (SkipNull())
            {
                return null;
            }

            if (ReadElementCount == 0)
            {
                ReadElementCount++;
            }

            return deserializer.Deserialize(XmlReader);
        }

        /// <summary>
        /// Unlike the Type-based overload, a missing name defaults to the current LocalName. So
        /// with no name, the current element itself is the root and nothing is entered. Only a name
        /// that differs from the current element makes it a wrapper to step into and close
        /// afterwards.
        /// </summary>
        public T ReadElementAsObject<T>(string name = null, Type[] extraTypes = null) where T : class
        {
            if (SkipNull())
            {
                return default(T);
            }

            T value;
            bool readEndElement = false;

            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    name = LocalName;
                }

                if (LocalName != name)
                {
                    ReadStartElement();
                    if (NodeType == XmlNodeType.Element)
                    {
                        MoveToContent();
                    }

                    readEndElement = true;
                }
            }
            catch
            {}

            if (!string.IsNullOrEmpty(name))
            {
                var rootAttribute = new XmlRootAttribute(name);
                value = ReadElementAsObject<T>(rootAttribute, extraTypes);
            }
            else
            {
                var deserializer = XmlSerializerCache.Create(typeof(T), null, extraTypes);
                value = ReadElementAsObject<T>(deserializer, extraTypes, null);
            }

            if (readEndElement)
            {
                ReadEndElement();
            }

            return value;
        }

        /// <summary>
        /// Generic form of the root-attribute reader: null for nil or empty elements, otherwise the
        /// serializer's result cast to T.
        /// </summary>
        public T ReadElementAsObject<T>(XmlRootAttribute rootAttribute, Type[] extraTypes = null) where T : class
        {
            if (SkipNull())
            {
                return default(T);
            }

            var deserializer = XmlSerializerCache.Create(typeof(T), rootAttribute, extraTypes);
            return ReadElementAsObject<T>(deserializer, extraTypes, rootAttribute);
        }

        /// <summary>
        /// The cast applies to the result of the untyped overload, which can itself be null after
        /// SkipNull.
        /// </summary>
        internal T ReadElementAsObject<T>(XmlSerializer deserializer, Type[] extraTypes, XmlRootAttribute rootAttribute)
        {
            return (T)ReadElementAsObject(typeof(T), deserializer, extraTypes, rootAttribute);
        }

        /// <summary>
        /// Steps one position forward, visiting an element's attributes before moving past the
        /// element. On &lt;a x="1" y="2"&gt;, successive calls go from the element to x, from x to
        /// y, then from y back to the element and Read on to the next node. Returns false when it
        /// only moved onto an attribute, otherwise the result of Read. Whitespace and comments are
        /// skipped before and after.
        /// </summary>
        public bool ReadNextNode()
        {
            SkipWhitespace();
            try
            {
                switch (NodeType)
                {
                    case XmlNodeType.Element:
                        if (!MoveToFirstAttribute())
                        {
                            return Read();
                        }
                        break;
                    case XmlNodeType.Attribute:
                        if (!MoveToNextAttribute())
                        {
                            MoveToElement();
                            return Read();
                        }
                        break;
                    default:
                        return Read();
                }
            }
            finally
            {
                SkipWhitespace();
            }
            // Reached only after landing on an attribute, so false here does not mean the input
            // ended.
            return false;
        }

        /// <summary>
        /// Loops until the current node is neither whitespace nor a comment, and returns whether
        /// anything was skipped. The overridden Skip leaves both counters unchanged for these node
        /// types.
        /// </summary>
        public bool SkipWhitespace()
        {
            bool skipped = false;
            while (NodeTypeIsWhitespace)
            {
                Skip();
                skipped = true;
            }

            return skipped;
        }

        /// <summary>
        /// Unlike the base method, this one never throws on a mismatch. It stays put when the
        /// current node, after whitespace, is not an element, or when name is given and differs
        /// from LocalName. Otherwise it reads past the start tag and any whitespace or comments
        /// after it.
        /// </summary>
        public override void ReadStartElement(string name = null)
        {
            SkipWhitespace();
            if (NodeType != XmlNodeType.Element)
            {
                return;
            }

            if (MoveToContent() != XmlNodeType.Element)
            {
                return;
            }

            if (!string.IsNullOrEmpty(name))
            {
                if (LocalName != name)
                {
                    return;
                }
            }

            Read();
            SkipWhitespace();
        }

        /// <summary>
        /// Returns true only when the first node inside the element is text or CDATA, which is the
        /// signal for ReadElementAsString to read content. A child element, an end tag or a name
        /// mismatch gives false.
        /// </summary>
        public bool ReadStartElementAndMoveToContent(string name = null)
        {
            ReadStartElement(name);
            if (NodeType != XmlNodeType.Text && NodeType != XmlNodeType.CDATA)
            {
                return false;
            }
            
            MoveToContent();
            return true;
        }

        /// <summary>
        /// Counterpart of ReadStartElement: consumes the current end tag plus any whitespace and
        /// comments after it, and does nothing when the reader is not on an end tag.
        /// </summary>
        public override void ReadEndElement()
        {
            SkipWhitespace();
            if (NodeType != XmlNodeType.EndElement)
            {
                return;
            }

            if (MoveToContent() != XmlNodeType.EndElement)
            {
                return;
            }

            Read();
            SkipWhitespace();
        }

        /// <summary>
        /// Reads the text of a simple element and leaves the reader past it.
        /// &lt;Name&gt;Bob&lt;/Name&gt; gives "Bob", &lt;Name&gt;&lt;/Name&gt; gives an empty
        /// string, and &lt;Name/&gt; or an xsi:nil element gives null through SkipNull. If name is
        /// given and differs from the current element, nothing is consumed: the result is an empty
        /// string and the reader stays on that element.
        /// </summary>
        public string ReadElementAsString(string name = null)
        {
            if (SkipNull())
            {
                return null;
            }

            string value = string.Empty;
            // An empty element kept for its attributes has no end tag of its own.
            bool isEmptyElement = IsEmptyElement;
            if (ReadStartElementAndMoveToContent(name))
            {
                value = ReadContentAsString();
            }

            if (!isEmptyElement)
            {
                ReadEndElement();
            }
            return value;
        }

        /// <summary>
        /// Returns the whole current element, tags included, through ReadOuterXml. Nil or bare
        /// empty elements give null instead.
        /// </summary>
        public string ReadElementAsOuterString(string name = null)
        {
            if (SkipNull())
            {
                return null;
            }

            return ReadOuterXml();
        }

        /// <summary>
        /// Every typed element reader has this shape. An empty or null string, which covers nil,
        /// empty and mismatched elements, gives the type's default (0 here) or null for the
        /// nullable forms. Any other text is handed to SafeValue for conversion.
        /// </summary>
        public int ReadElementAsInt(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Integer(str);
        }

        /// <summary>
        /// Nullable form: an absent or empty value gives null rather than 0, so a missing value
        /// stays distinct from zero.
        /// </summary>
        public int? ReadElementAsNullableInt(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableInteger(str);
        }

        public bool ReadElementAsBool(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(bool);
            }

            return SafeValue.Bool(str);
        }

        public bool? ReadElementAsNullableBool(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(bool?);
            }

            return SafeValue.NullableBool(str);
        }

        /// <summary>
        /// default(T) for an enum is the value zero, whether or not a member is defined for it.
        /// </summary>
        public T ReadElementAsEnum<T>(string name = null) where T : struct
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(T);
            }

            return SafeValue.Enum<T>(str);
        }

        /// <summary>
        /// Both enum readers convert through SafeValue.Enum. Only the empty case differs, which
        /// gives null here.
        /// </summary>
        public T? ReadElementAsNullableEnum<T>(string name = null) where T : struct
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.Enum<T>(str);
        }

        public Guid ReadElementAsGuid(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return Guid.Empty;
            }

            return SafeValue.Guid(str);
        }

        public Guid? ReadElementAsNullableGuid(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableGuid(str);
        }

        /// <summary>
        /// Parsing defaults to DateTimeStyles.RoundtripKind, which keeps the kind stated in the
        /// text, such as UTC for a trailing Z.
        /// </summary>
        public DateTime ReadElementAsDateTime(string name = null, DateTimeStyles style = DateTimeStyles.RoundtripKind)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(DateTime);
            }

            return SafeValue.DateTime(str, style);
        }

        public DateTime? ReadElementAsNullableDateTime(string name = null, DateTimeStyles style = DateTimeStyles.RoundtripKind)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableDateTime(str, style);
        }

        public TimeSpan ReadElementAsTimeSpan(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(TimeSpan);
            }

            return SafeValue.TimeSpan(str);
        }

        public TimeSpan? ReadElementAsNullableTimeSpan(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableTimeSpan(str);
        }

        public decimal ReadElementAsDecimal(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Decimal(str);
        }

        public decimal? ReadElementAsNullableDecimal(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableDecimal(str);
        }

        public double ReadElementAsDouble(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Double(str);
        }

        public double? ReadElementAsNullableDouble(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableDouble(str);
        }

        public float ReadElementAsFloat(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Float(str);
        }

        public float? ReadElementAsNullableFloat(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableFloat(str);
        }

        public long ReadElementAsLong(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Long(str);
        }

        public long? ReadElementAsNullableLong(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableLong(str);
        }

        /// <summary>
        /// IsEmptyElement is captured before ReadStartElement moves off the element, because an
        /// empty element has no end tag to consume afterwards. The content is read as a byte array
        /// through ReadContentAs.
        /// </summary>
        public byte[] ReadElementAsBinary(string name = null)
        {
            if (SkipNull())
            {
                return null;
            }

            bool isEmptyElement = IsEmptyElement;
            ReadStartElement(name);
            MoveToContent();
            var value = (byte[])ReadContentAs(typeof (byte[]), null);
            if (!isEmptyElement)
            {
                ReadEndElement();
            }
            return value;
        }

        /// <summary>
        /// The type name text is resolved by SafeValue.Type, and an empty value gives null.
        /// </summary>
        public Type ReadElementAsType(string name = null)
        {
            string str = ReadElementAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.Type(str);
        }

        /// <summary>
        /// Moves onto the named attribute of the current element and reports whether it exists. On
        /// success the reader stays on the attribute.
        /// </summary>
        public bool ReadStartAttribute(string name = null)
        {
            SkipWhitespace();
            return MoveToAttribute(name);
        }

        /// <summary>
        /// With no name, the current node's own Name is used, which suits a reader already standing
        /// on an attribute. ReadNextNode then advances: on &lt;a x="1" y="2"&gt; positioned at x,
        /// two calls give "1" then "2" and leave the reader past &lt;a&gt;. A missing attribute
        /// gives an empty string, and ReadNextNode still runs, moving from the element onto its
        /// first attribute if it has one.
        /// </summary>
        public string ReadAttributeAsString(string name = null)
        {
            string value = "";
            SkipWhitespace();
            if (string.IsNullOrEmpty(name))
            {
                name = this.Name;
            }

            if (MoveToAttribute(name))
            {
                value = this.Value;
            }
            ReadNextNode();

            return value;
        }

        /// <summary>
        /// The typed attribute readers mirror the element ones. Empty or missing gives the default
        /// (0 here) or null, other text goes to SafeValue, and ReadAttributeAsString has already
        /// advanced the reader.
        /// </summary>
        public int ReadAttributeAsInt(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Integer(str);
        }

        public int? ReadAttributeAsNullableInt(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableInteger(str);
        }

        public bool  ReadAttributeAsBool(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(bool);
            }

            return SafeValue.Bool(str);
        }

        public bool? ReadAttributeAsNullableBool(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(bool?);
            }

            return SafeValue.NullableBool(str);
        }

        public T ReadAttributeAsEnum<T>(string name = null) where T : struct
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(T);
            }

            return SafeValue.Enum<T>(str);
        }

        public T? ReadAttributeAsNullableEnum<T>(string name = null) where T : struct
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(T?);
            }

            return SafeValue.Enum<T>(str);
        }

        public Guid ReadAttributeAsGuid(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return Guid.Empty;
            }

            return SafeValue.Guid(str);
        }

        public Guid? ReadAttributeAsNullableGuid(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableGuid(str);
        }

        /// <summary>
        /// A call that passes only a name binds to this overload, because it needs no default
        /// filled in, and parses with DateTimeStyles.None. Passing a style selects the next
        /// overload.
        /// </summary>
        public DateTime ReadAttributeAsDateTime(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(DateTime);
            }

            return SafeValue.DateTime(str, DateTimeStyles.None);
        }

        /// <summary>
        /// The default style here is RoundtripKind, the same as in the element DateTime readers.
        /// </summary>
        public DateTime ReadAttributeAsDateTime(string name = null, DateTimeStyles style = DateTimeStyles.RoundtripKind)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(DateTime);
            }

            return SafeValue.DateTime(str, style);
        }

        /// <summary>
        /// As with the non-nullable pair, a name-only call lands here and parses with
        /// DateTimeStyles.None.
        /// </summary>
        public DateTime? ReadAttributeAsNullableDateTime(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableDateTime(str, DateTimeStyles.None);
        }

        public DateTime? ReadAttributeAsNullableDateTime(string name = null, DateTimeStyles style = DateTimeStyles.RoundtripKind)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableDateTime(str, style);
        }

        public TimeSpan ReadAttributeAsTimeSpan(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(TimeSpan);
            }

            return SafeValue.TimeSpan(str);
        }

        public TimeSpan? ReadAttributeAsNullableTimeSpan(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableTimeSpan(str);
        }

        public decimal ReadAttributeAsDecimal(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Decimal(str);
        }

        public decimal? ReadAttributeAsNullableDecimal(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableDecimal(str);
        }

        public double ReadAttributeAsDouble(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Double(str);
        }

        public double? ReadAttributeAsNullableDouble(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableDouble(str);
        }

        public float ReadAttributeAsFloat(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Float(str);
        }

        public float? ReadAttributeAsNullableFloat(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableFloat(str);
        }

        public long ReadAttributeAsLong(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            return SafeValue.Long(str);
        }

        public long? ReadAttributeAsNullableLong(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.NullableLong(str);
        }

        public Type ReadAttributeAsType(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.Type(str);
        }

        /// <summary>
        /// The text is converted by SafeValue.Version, and an empty value gives null.
        /// </summary>
        public Version ReadAttributeAsVersion(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return SafeValue.Version(str);
        }

        /// <summary>
        /// Catch-all for types without a dedicated reader; the conversion is left entirely to
        /// SafeValue.Generic.
        /// </summary>
        public T ReadAttributeAsGeneric<T>(string name = null)
        {
            string str = ReadAttributeAsString(name);
            if (string.IsNullOrEmpty(str))
            {
                return default(T);
            }

            return SafeValue.Generic<T>(str);
        }

        /// <summary>
        /// Loads the rest of the input from the current position into an XmlDocument through this
        /// wrapper, consuming the reader, and returns it as markup.
        /// </summary>
        public string GetReaderXml()
        {
            var doc = new XmlDocument();
            doc.Load(this);
            return doc.OuterXml;
        }

        /// <summary>
        /// The overrides below forward to the wrapped reader. ReadAttributeValue, Read and Skip
        /// also update the counters, and Close and Dispose act on both layers.
        /// </summary>
        public override string LocalName
        {
            get { return XmlReader.LocalName; }
        }

        public override string Name
        {
            get { return XmlReader.Name; }
        }

        public override string Prefix
        {
            get { return XmlReader.Prefix; }
        }

        public override int Depth
        {
            get { return XmlReader.Depth; }
        }

        public override XmlNodeType NodeType
        {
            get { return XmlReader.NodeType; }
        }

        public override string NamespaceURI
        {
            get { return XmlReader.NamespaceURI; }
        }

        public override bool HasValue
        {
            get { return XmlReader.HasValue; }
        }

        public override string Value
        {
            get { return XmlReader.Value; }
        }

        public override string BaseURI
        {
            get { return XmlReader.BaseURI; }
        }

        public override bool IsEmptyElement
        {
            get { return XmlReader.IsEmptyElement; }
        }

        public override int AttributeCount
        {
            get { return XmlReader.AttributeCount; }
        }

        public override bool EOF
        {
            get { return XmlReader.EOF; }
        }

        public override ReadState ReadState
        {
            get { return XmlReader.ReadState; }
        }

        public override XmlNameTable NameTable
        {
            get { return XmlReader.NameTable; }
        }

        public override string GetAttribute(string name)
        {
            return XmlReader.GetAttribute(name);
        }

        public override string GetAttribute(string name, string namespaceUri)
        {
            return XmlReader.GetAttribute(name, namespaceUri);
        }

        public override string GetAttribute(int i)
        {
            return XmlReader.GetAttribute(i);
        }

        public override bool MoveToAttribute(string name)
        {
            return XmlReader.MoveToAttribute(name);
        }

        public override bool MoveToAttribute(string name, string ns)
        {
            return XmlReader.MoveToAttribute(name, ns);
        }

        public override bool MoveToFirstAttribute()
        {
            return XmlReader.MoveToFirstAttribute();
        }

        public override bool MoveToNextAttribute()
        {
            return XmlReader.MoveToNextAttribute();
        }

        public override bool MoveToElement()
        {
            return XmlReader.MoveToElement();
        }

        /// <summary>
        /// Only successful reads of an attribute value are counted.
        /// </summary>
        public override bool ReadAttributeValue()
        {
            if (!XmlReader.ReadAttributeValue())
            {
                return false;
            }

            ReadAttributeCount++;
            return true;
        }

        /// <summary>
        /// The node type is taken before moving, because the counters describe the node being left.
        /// Leaving a start tag adds an element, leaving an attribute adds an attribute read, and
        /// leaving an end tag removes an element. A failed Read changes nothing.
        /// </summary>
        public override bool Read()
        {
            var nodeType = this.NodeType;
            if (!XmlReader.Read())
            {
                return false;
            }

            switch (nodeType)
            {
                case XmlNodeType.Element:
                    ReadElementCount++;
                    break;
                case XmlNodeType.Attribute:
                    ReadAttributeCount++;
                    break;
                case XmlNodeType.EndElement:
                    ReadElementCount--;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Skipping an element consumes its whole subtree including its end tag, so the element
        /// count ends where it started. The paired increment and decrement still go through the
        /// setter and therefore reset ReadAttributeCount. Skipping an end tag lowers the count just
        /// as Read does.
        /// </summary>
        public override void Skip()
        {
            var nodeType = NodeType;
            XmlReader.Skip();

            if (nodeType == XmlNodeType.Element)
            {
                ReadElementCount++;
                ReadElementCount--;
            }
            else if (nodeType == XmlNodeType.Attribute)
            {
                ReadAttributeCount++;
                ReadAttributeCount--;
            }
            else if (nodeType == XmlNodeType.EndElement)
            {
                ReadElementCount--;
            }
        }

        public override string LookupNamespace(string prefix)
        {
            return XmlReader.LookupNamespace(prefix);
        }

        public override void ResolveEntity()
        {
            XmlReader.ResolveEntity();
        }

        /// <summary>
        /// Closes this wrapper and then the wrapped reader, so closing the wrapper always closes
        /// the reader underneath.
        /// </summary>
        public override void Close()
        {
            base.Close();
            XmlReader.Close();
        }

        /// <summary>
        /// Disposal likewise passes through to the wrapped reader after the base cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            XmlReader.Dispose();
        }

        private static object _staticSyncLock = new object();
        /// <summary>
        /// Backing field for ReadElementCount, kept separate so that the setter can reset the
        /// attribute tally on every change.
        /// </summary>
        private int _readElementCount;
    }
}
