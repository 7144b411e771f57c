/*
 * Base for objects that serialize to XML and JSON: the instance ToXml, ToJson, SaveXml and
 * SaveJson methods pass this object to static overloads, which hand off to XmlSerializationUtility
 * or NewtonsoftSerializationUtility. XML reading runs through ReadXml, which obtains a
 * SpiceXmlReader and feeds each node through overridable hooks that validate against required
 * namespaces, dispatch by node type, and then count attributes and elements. WriteXml mirrors this
 * on a SpiceXmlWriter by calling attribute, element and completion hooks. Reads and writes each
 * take their own per-instance lock, and IsDeserializing and IsSerializing tell subclasses which
 * operation is in progress.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Tallavel.Utilities.JSON;
using Tallavel.Utilities.JSON.Converters;
using Tallavel.Utilities.XML;


namespace Tallavel.Types
{

  /// <summary>
  /// The XML root uses the urn:tallavel namespace, and Json.NET serializes these objects through
  /// SerializationBaseJsonConverter instead of its default handling.
  /// </summary>
  [XmlRoot(Namespace = "urn:tallavel")]
  [JsonConverter(typeof(SerializationBaseJsonConverter<SerializationBase>))]
  public abstract class SerializationBase : CloneableBase
  {
    public enum SerializationFormats
    {
      Xml,
      Json
    }

    /// <summary>
    /// Taken by ReadXml so two reads cannot deserialize into this object at once; it is a different
    /// object from WriteXmlSyncLock, so a read and a write on the same instance are not serialized
    /// against each other.
    /// </summary>
    protected object ReadXmlSyncLock = new object();

    protected object WriteXmlSyncLock = new object();

    private string _requiredXmlAttributeNamespace;

    /// <summary>
    /// Declares urn:tallavel as the empty-prefix default namespace, matching the XmlRoot namespace,
    /// so elements are written without a prefix.
    /// </summary>
    protected SerializationBase()
      : base()
    {
      this.Namespaces = new XmlSerializerNamespaces(new[]
                                                      {
                                                        new XmlQualifiedName(string.Empty, "urn:tallavel")
                                                      });
    }

    /// <summary>
    /// base(clone, parameters) runs CopyFrom before this body assigns Namespaces, so during
    /// CopyFrom the Namespaces property is still null.
    /// </summary>
    protected SerializationBase(ICloneable clone, CloneParameters parameters = null)
      : base(clone, parameters)
    {
      this.Namespaces = new XmlSerializerNamespaces(new[]
                                                      {
                                                        new XmlQualifiedName(string.Empty, "urn:tallavel")
                                                      });
    }

    /// <summary>
    /// Set by ReadXml only after ReadXmlStarting has agreed to the read, and cleared in its finally
    /// block before ReadXmlComplete, so neither of those two hooks sees it true.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    protected bool IsDeserializing
    {
      get;
      private set;
    }

    /// <summary>
    /// Set by WriteXml around the attribute and element hooks and cleared before WriteXmlComplete;
    /// unlike IsDeserializing, its setter is protected, so subclasses can change it too.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    protected bool IsSerializing
    {
      get;
      set;
    }

    /// <summary>
    /// The object cast binds to the non-generic static ToJson(object, …) rather than the generic
    /// static overload, which would otherwise infer T from the compile-time type of this.
    /// </summary>
    public virtual string ToJson(
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return ToJson((object)this, encoding, extraTypes, settings);
    }

    public virtual void ToJson(
      Stream stream,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      ToJson((object)this, stream, encoding, extraTypes, settings);
    }

    public virtual void ToJson(
      JsonWriter writer,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      ToJson((object)this, writer, extraTypes, settings);
    }

    public virtual void ToJson(
      TextWriter writer,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      ToJson((object)this, writer, extraTypes, settings);
    }

    /// <summary>
    /// this as T gives null when this instance is not a T, and that null is what gets passed on;
    /// the call binds to the generic static overload, so T, not the runtime type, is the type
    /// argument handed onward.
    /// </summary>
    public virtual string ToJson<T>(
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
      where T : SerializationBase
    {
      return ToJson(this as T, encoding, extraTypes, settings);
    }

    public virtual void ToJson<T>(
      Stream stream,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
      where T : SerializationBase
    {
      ToJson(this as T, stream, encoding, extraTypes, settings);
    }

    public virtual void ToJson<T>(
      JsonWriter writer,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
      where T : SerializationBase
    {
      ToJson(this as T, writer, extraTypes, settings);
    }

    public virtual void ToJson<T>(
      TextWriter writer,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
      where T : SerializationBase
    {
      ToJson(this as T, writer, extraTypes, settings);
    }

    public virtual void SaveJson(
      string path,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      SaveJson((object)this, path, encoding, extraTypes, settings);
    }

    public virtual void SaveJson<T>(
      string path,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
      where T : SerializationBase
    {
      SaveJson(this as T, path, encoding, extraTypes, settings);
    }

    /// <summary>
    /// Same object-cast dispatch as ToJson; rootAttribute, extraTypes and settings go through
    /// unchanged to XmlSerializationUtility.
    /// </summary>
    public virtual string ToXml(
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      return ToXml((object)this, encoding, rootAttribute, extraTypes, settings);
    }

    public virtual void ToXml(
      Stream stream,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      ToXml((object)this, stream, encoding, rootAttribute, extraTypes, settings);
    }

    public virtual void ToXml(
      XmlWriter writer,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
    {
      ToXml((object)this, writer, rootAttribute, extraTypes);
    }

    public virtual void ToXml(
      TextWriter writer,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      // No cast is needed here: the generic static TextWriter overload takes no settings argument,
      // so with five arguments only ToXml(object, TextWriter, …) applies.
      ToXml(this, writer, rootAttribute, extraTypes, settings);
    }

    public virtual string ToXml<T>(
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
      where T : SerializationBase
    {
      // The explicit type argument keeps the generic static overload, so the value reaches
      // XmlSerializationUtility typed as T.
      return ToXml<T>(this as T, encoding, rootAttribute, extraTypes, settings);
    }

    public virtual void ToXml<T>(
      Stream stream,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
      where T : SerializationBase
    {
      ToXml(this as T, stream, encoding, rootAttribute, extraTypes, settings);
    }

    public virtual void ToXml<T>(
      XmlWriter writer,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
      where T : SerializationBase
    {
      ToXml(this as T, writer, rootAttribute, extraTypes);
    }

    /// <summary>
    /// Has no settings parameter; the static overload it reaches passes null settings to
    /// XmlSerializationUtility.
    /// </summary>
    public virtual void ToXml<T>(
      TextWriter writer,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
      where T : SerializationBase
    {
      ToXml(this as T, writer, rootAttribute, extraTypes);
    }

    /// <summary>
    /// extraTypes are passed on, but XmlWriterSettings are always null from this entry point.
    /// </summary>
    public virtual void SaveXml(
      string path,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
    {
      SaveXml((object)this, path, encoding, rootAttribute, extraTypes, null);
    }

    /// <summary>
    /// Passes null for both extraTypes and settings, so only path, encoding and rootAttribute reach
    /// SaveXml.
    /// </summary>
    public virtual void SaveXml<T>(
      string path,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null)
      where T : SerializationBase
    {
      SaveXml(this as T, path, encoding, rootAttribute, null, null);
    }

    #region IXmlSerializable Members

    /// <summary>
    /// XmlNamespaceDeclarations makes XmlSerializer emit these prefix and namespace pairs; the
    /// property is get-only, so only the constructors set the instance, though entries can still be
    /// added to it.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    [XmlNamespaceDeclarations]
    public XmlSerializerNamespaces Namespaces { get; }

    /// <summary>
    /// Returns null, so no schema is offered for this type.
    /// </summary>
    public virtual XmlSchema GetSchema()
    {
      return null;
    }

    /// <summary>
    /// Empty by default, which turns attribute namespace checking off; a subclass that returns a
    /// namespace makes ReadXmlValidateAttribute reject attributes for which reader.ValidateNode
    /// fails with it.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    protected virtual string RequiredXmlAttributeNamespace
    {
      get
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// Null and empty both count as no requirement.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    protected bool HasRequiredXmlAttributeNamespace
    {
      get
      {
        return !string.IsNullOrEmpty(this.RequiredXmlAttributeNamespace);
      }
    }

    /// <summary>
    /// Same rule as the attribute namespace, applied to element nodes by ReadXmlValidateElement.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    protected virtual string RequiredXmlElementNamespace
    {
      get
      {
        return string.Empty;
      }
    }

    [XmlIgnore]
    [JsonIgnore]
    protected bool HasRequiredXmlElementNamespace
    {
      get
      {
        return !string.IsNullOrEmpty(this.RequiredXmlElementNamespace);
      }
    }

    /// <summary>
    /// Reset to zero at the start of each ReadXml and raised only for attribute nodes that passed
    /// validation and went through ReadXmlItem; rejected nodes are never counted.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    protected int ReadXmlAttributeCount
    {
      get;
      private set;
    }

    /// <summary>
    /// Counts element nodes by the same rules as ReadXmlAttributeCount.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    protected int ReadXmlElementCount
    {
      get;
      private set;
    }

    /// <summary>
    /// ReadXmlStarting may veto the read before any state changes, and then ReadXmlComplete is not
    /// called either; otherwise flags and counters are reset, XmlSerializationUtility.ReadXml
    /// drives the walk with ReadXmlItemInternal as the per-node callback, and the finally block
    /// clears IsDeserializing and runs ReadXmlComplete even if a hook throws.
    /// </summary>
    public virtual void ReadXml(XmlReader reader)
    {
      lock (this.ReadXmlSyncLock)
      {
        // Every hook below receives this SpiceXmlReader in place of the raw XmlReader.
        var spiceReader = SpiceXmlReader.GetOrCreateSpiceXmlReader(reader);
        if (!this.ReadXmlStarting(spiceReader))
        {
          return;
        }

        try
        {
          this.IsDeserializing = true;
          // The counters restart for each read, so they describe only the current document and
          // never a total across reads.
          this.ReadXmlAttributeCount = 0;
          this.ReadXmlElementCount = 0;

          XmlSerializationUtility.ReadXml(spiceReader, ReadXmlItemInternal);
        }
        finally
        {
          this.IsDeserializing = false;
          this.ReadXmlComplete(spiceReader);
        }
      }
    }

    /// <summary>
    /// Per-node callback that validates, handles and then counts the node.
    /// </summary>
    private void ReadXmlItemInternal(SpiceXmlReader reader)
    {
      // The type is captured before handling because the handlers advance the reader with
      // ReadNextNode; for example, after an attribute handler moves on to a following element, the
      // live NodeType would read Element and the wrong counter would rise.
      XmlNodeType nodeType = reader.NodeType;

      // A rejected node goes to ReadXmlValidateFailed, which by default skips it; it is neither
      // handled nor counted.
      if (!this.ReadXmlValidate(reader))
      {
        this.ReadXmlValidateFailed(reader);
        return;
      }

      this.ReadXmlItem(reader);

      if (nodeType == XmlNodeType.Attribute)
      {
        this.ReadXmlAttributeCount++;
      }
      else if (nodeType == XmlNodeType.Element)
      {
        this.ReadXmlElementCount++;
      }
    }

    /// <summary>
    /// Only attributes and elements are checked; text and every other node type passes.
    /// </summary>
    protected virtual bool ReadXmlValidate(SpiceXmlReader reader)
    {
      if (reader.NodeType == XmlNodeType.Attribute)
      {
        return this.ReadXmlValidateAttribute(reader);
      }
      if (reader.NodeType == XmlNodeType.Element)
      {
        return this.ReadXmlValidateElement(reader);
      }
      return true;
    }

    protected virtual bool ReadXmlValidateAttribute(SpiceXmlReader reader)
    {
      // Fails only when all three hold: the node is an attribute, a required namespace is set, and
      // ValidateNode rejects it. The node type check repeats the caller's, so the method also
      // gives the right answer when called on its own.
      if (reader.NodeType == XmlNodeType.Attribute
          && this.HasRequiredXmlAttributeNamespace
          && !reader.ValidateNode(this.RequiredXmlAttributeNamespace)
        )
      {
        return false;
      }

      return true;
    }

    protected virtual bool ReadXmlValidateElement(SpiceXmlReader reader)
    {
      // Element counterpart of ReadXmlValidateAttribute, using RequiredXmlElementNamespace.
      if (reader.NodeType == XmlNodeType.Element
          && this.HasRequiredXmlElementNamespace
          && !reader.ValidateNode(this.RequiredXmlElementNamespace)
        )
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// By default the reader is moved past the rejected node.
    /// </summary>
    protected virtual void ReadXmlValidateFailed(SpiceXmlReader reader)
    {
      reader.ReadNextNode();
    }

    /// <summary>
    /// Returning false skips the whole read: no flags, counters, node callbacks or ReadXmlComplete.
    /// </summary>
    protected virtual bool ReadXmlStarting(SpiceXmlReader reader)
    {
      return true;
    }

    /// <summary>
    /// Dispatches on node type; for any type other than attribute, element or text, no handler is
    /// called and nothing here advances the reader.
    /// </summary>
    protected virtual void ReadXmlItem(SpiceXmlReader reader)
    {
      if (reader.NodeType == XmlNodeType.Attribute)
      {
        this.ReadXmlAttribute(reader);
      }
      else if (reader.NodeType == XmlNodeType.Element)
      {
        this.ReadXmlElement(reader);
      }
      else if (reader.NodeType == XmlNodeType.Text)
      {
        this.ReadXmlText(reader);
      }
    }

    /// <summary>
    /// The default handlers consume a node by advancing the reader without storing anything; an
    /// override that reads a value keeps the same contract by leaving the reader past the node.
    /// </summary>
    protected virtual void ReadXmlAttribute(SpiceXmlReader reader)
    {
      if (reader.NodeType == XmlNodeType.Attribute)
      {
        reader.ReadNextNode();
      }
    }

    protected virtual void ReadXmlElement(SpiceXmlReader reader)
    {
      if (reader.NodeType == XmlNodeType.Element)
      {
        reader.ReadNextNode();
      }
    }

    protected virtual void ReadXmlText(SpiceXmlReader reader)
    {
      if (reader.NodeType == XmlNodeType.Text)
      {
        reader.ReadNextNode();
      }
    }

    /// <summary>
    /// Runs from ReadXml's finally block after IsDeserializing is cleared, also after a hook
    /// throws, but not when ReadXmlStarting returned false.
    /// </summary>
    protected virtual void ReadXmlComplete(SpiceXmlReader reader)
    { }

    /// <summary>
    /// Exposes XmlSerializationUtility's default encoding; as a static readonly field it is read
    /// once, when this type is initialized.
    /// </summary>
    public static readonly Encoding DefaultEncoding = XmlSerializationUtility.DefaultEncoding;

    #endregion

    #region IXmlSerializable Members

    /// <summary>
    /// There is no starting hook or veto on the write side. Attributes are always written before
    /// elements, which XmlWriter needs because attributes must come before child content on the
    /// open element, and WriteXmlComplete runs in finally after IsSerializing is cleared.
    /// </summary>
    public virtual void WriteXml(XmlWriter writer)
    {
      lock (this.WriteXmlSyncLock)
      {
        var spiceWriter = SpiceXmlWriter.GetOrCreateSpiceXmlWriter(writer);
        this.IsSerializing = true;
        try
        {
          this.WriteXmlAttributes(spiceWriter);
          this.WriteXmlElements(spiceWriter);
        }
        finally
        {
          this.IsSerializing = false;
          this.WriteXmlComplete(spiceWriter);
        }
      }
    }


    /// <summary>
    /// The base writes nothing; subclasses write their attributes here and their child content in
    /// WriteXmlElements.
    /// </summary>
    protected virtual void WriteXmlAttributes(SpiceXmlWriter writer)
    { }

    protected virtual void WriteXmlElements(SpiceXmlWriter writer)
    { }

    protected virtual void WriteXmlComplete(SpiceXmlWriter writer)
    { }

    #endregion

    #region Json

    /// <summary>
    /// The static JSON overloads pass straight through to NewtonsoftSerializationUtility and take
    /// any object, not only SerializationBase instances.
    /// </summary>
    public static string ToJson(
      object value,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.ToJson(value, encoding, extraTypes, settings);
    }

    public static void ToJson(
      object value,
      Stream stream,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      NewtonsoftSerializationUtility.ToJson(value, stream, encoding, extraTypes, settings);
    }

    public static void ToJson(
      object value,
      JsonWriter writer,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      NewtonsoftSerializationUtility.ToJson(value, writer, extraTypes, settings);
    }

    public static void ToJson(
      object value,
      TextWriter writer,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      NewtonsoftSerializationUtility.ToJson(value, writer, extraTypes, settings);
    }

    /// <summary>
    /// The generic variants hand the compile-time T to the utility instead of widening the value to
    /// object.
    /// </summary>
    public static string ToJson<T>(
      T value,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.ToJson(value, encoding, extraTypes, settings);
    }

    public static void ToJson<T>(
      T value,
      Stream stream,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      NewtonsoftSerializationUtility.ToJson(value, stream, encoding, extraTypes, settings);
    }

    public static void ToJson<T>(
      T value,
      JsonWriter writer,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      NewtonsoftSerializationUtility.ToJson(value, writer, extraTypes, settings);
    }

    public static void ToJson<T>(
      T value,
      TextWriter writer,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      NewtonsoftSerializationUtility.ToJson(value, writer, extraTypes, settings);
    }

    /// <summary>
    /// Returns object, which the caller casts to type.
    /// </summary>
    public static object FromJson(
      Type type,
      string json,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.FromJson(type, json, encoding, extraTypes, settings);
    }

    public static object FromJson(
      Type type,
      JsonReader reader,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.FromJson(type, reader, extraTypes, settings);
    }

    public static object FromJson(
      Type type,
      TextReader reader,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.FromJson(type, reader, extraTypes, settings);
    }

    /// <summary>
    /// Unlike the Type-based string overload, this one has no encoding parameter.
    /// </summary>
    public static T FromJson<T>(
      string json,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.FromJson<T>(json, extraTypes, settings);
    }

    public static T FromJson<T>(
      JsonReader reader,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.FromJson<T>(reader, extraTypes, settings);
    }

    public static T FromJson<T>(
      TextReader reader,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.FromJson<T>(reader, extraTypes, settings);
    }

    /// <summary>
    /// Reads the file at path through NewtonsoftSerializationUtility; encoding, extraTypes and
    /// settings pass straight through.
    /// </summary>
    public static object LoadJson(
      Type type,
      string path,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.LoadJson(type, path, encoding, extraTypes, settings);
    }

    public static T LoadJson<T>(
      string path,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      return NewtonsoftSerializationUtility.LoadJson<T>(path, encoding, extraTypes, settings);
    }

    /// <summary>
    /// Writes value as JSON to the file at path; value need not derive from SerializationBase.
    /// </summary>
    public static void SaveJson(
      object value,
      string path,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      NewtonsoftSerializationUtility.SaveJson(value, path, encoding, extraTypes, settings);
    }

    public static void SaveJson<T>(
      T value,
      string path,
      Encoding encoding = null,
      Type[] extraTypes = null,
      JsonSerializerSettings settings = null)
    {
      NewtonsoftSerializationUtility.SaveJson(value, path, encoding, extraTypes, settings);
    }

    #endregion

    #region Xml

    /// <summary>
    /// The static XML overloads pass straight through to XmlSerializationUtility and, like the JSON
    /// ones, take any object.
    /// </summary>
    public static string ToXml(
      object value,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      return XmlSerializationUtility.ToXml(value, encoding, rootAttribute, extraTypes, settings);
    }

    public static void ToXml(
      object value,
      Stream stream,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      XmlSerializationUtility.ToXml(value, stream, encoding, rootAttribute, extraTypes, settings);
    }

    public static void ToXml(
      object value,
      XmlWriter writer,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
    {
      XmlSerializationUtility.ToXml(value, writer, rootAttribute, extraTypes);
    }

    public static void ToXml(
      object value,
      TextWriter writer,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      XmlSerializationUtility.ToXml(value, writer, rootAttribute, extraTypes, settings);
    }

    public static string ToXml<T>(
      T value,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      return XmlSerializationUtility.ToXml(value, encoding, rootAttribute, extraTypes, settings);
    }

    public static void ToXml<T>(
      T value,
      Stream stream,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      XmlSerializationUtility.ToXml(value, stream, encoding, rootAttribute, extraTypes, settings);
    }

    /// <summary>
    /// Passes null settings explicitly because this overload has no settings parameter.
    /// </summary>
    public static void ToXml<T>(
      T value,
      XmlWriter writer,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
    {
      XmlSerializationUtility.ToXml(value, writer, rootAttribute, extraTypes, null);
    }

    /// <summary>
    /// Also passes null settings to XmlSerializationUtility.
    /// </summary>
    public static void ToXml<T>(
      T value,
      TextWriter writer,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
    {
      XmlSerializationUtility.ToXml(value, writer, rootAttribute, extraTypes, null);
    }

    public static object FromXml(
      Type type,
      string xml,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlReaderSettings settings = null)
    {
      return XmlSerializationUtility.FromXml(type, xml, rootAttribute, extraTypes, settings);
    }

    /// <summary>
    /// Takes no XmlReaderSettings, because reader settings apply only when a reader is created and
    /// this reader already exists.
    /// </summary>
    public static object FromXml(
      Type type,
      XmlReader reader,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
    {
      return XmlSerializationUtility.FromXml(type, reader, rootAttribute, extraTypes);
    }

    public static object FromXml(
      Type type,
      TextReader reader,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlReaderSettings settings = null)
    {
      return XmlSerializationUtility.FromXml(type, reader, rootAttribute, extraTypes, settings);
    }

    /// <summary>
    /// Generic form of FromXml for a string, returning T so the caller needs no cast.
    /// </summary>
    public static T FromXml<T>(
      string xml,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlReaderSettings settings = null)
    {
      return XmlSerializationUtility.FromXml<T>(xml, rootAttribute, extraTypes, settings);
    }

    public static T FromXml<T>(
      XmlReader reader,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null)
    {
      return XmlSerializationUtility.FromXml<T>(reader, rootAttribute, extraTypes);
    }

    public static T FromXml<T>(
      TextReader reader,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlReaderSettings settings = null)
    {
      return XmlSerializationUtility.FromXml<T>(reader, rootAttribute, extraTypes, settings);
    }

    /// <summary>
    /// Loads and deserializes the file at path; encoding and settings go to XmlSerializationUtility
    /// unchanged.
    /// </summary>
    public static object LoadXml(
      Type type,
      string path,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlReaderSettings settings = null)
    {
      return XmlSerializationUtility.LoadXml(type, path, encoding, rootAttribute, extraTypes, settings);
    }

    public static T LoadXml<T>(
      string path,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlReaderSettings settings = null)
    {
      return XmlSerializationUtility.LoadXml<T>(path, encoding, rootAttribute, extraTypes, settings);
    }

    /// <summary>
    /// Static counterpart of the instance SaveXml; here the caller can supply XmlWriterSettings.
    /// </summary>
    public static void SaveXml(
      object value,
      string path,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      XmlSerializationUtility.SaveXml(value, path, encoding, rootAttribute, extraTypes, settings);
    }

    /// <summary>
    /// Generic form that hands the compile-time T to XmlSerializationUtility.SaveXml.
    /// </summary>
    public static void SaveXml<T>(
      T value,
      string path,
      Encoding encoding = null,
      XmlRootAttribute rootAttribute = null,
      Type[] extraTypes = null,
      XmlWriterSettings settings = null)
    {
      XmlSerializationUtility.SaveXml(value, path, encoding, rootAttribute, extraTypes, settings);
    }

    #endregion
  }

}
