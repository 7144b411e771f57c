/*
 * Serializes objects to XML and reads them back, over strings, streams, text writers and readers,
 * and files. On the write side, the stream and string overloads build an XmlWriter that defaults
 * to UTF-8 and indented output, wrap it in a SpiceXmlWriter, write the value with an XmlSerializer
 * from XmlSerializerCache, and flush. The read side mirrors this: strings, streams and files
 * become a TextReader, then an XmlReader that skips comments, whitespace and processing
 * instructions, and a SpiceXmlReader reads the element with a cached serializer. SaveXml wraps the
 * stream path in a bounded retry on file-access errors, and ReadXml walks one element's content
 * under a static lock, passing each element, attribute or text node to a callback.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Tallavel.Utilities.XML
{
    public static class XmlSerializationUtility
    {
        /// <summary>
        /// Fallback used wherever an encoding argument is null, in both the writing and the reading
        /// overloads.
        /// </summary>
        public static readonly System.Text.Encoding
            DefaultEncoding = System.Text.Encoding.UTF8;

        #region CreateXmlWriter

        /// <summary>
        /// Builds new settings on each call, so callers may change them freely; character checking
        /// is off, so the writer skips its check for characters that are not valid in XML, and Auto
        /// conformance lets it write a whole document or a fragment.
        /// </summary>
        public static XmlWriterSettings GetXmlWriterSettings(System.Text.Encoding encoding = null)
        {
            if (encoding == null) encoding = DefaultEncoding;
            return new XmlWriterSettings
            {
                Encoding = encoding,
                Indent = true,
                ConformanceLevel = ConformanceLevel.Auto,
                CheckCharacters = false
            };
        }

        public static XmlWriter CreateXmlWriter(Stream stream, System.Text.Encoding encoding = null, XmlWriterSettings settings = null)
        {
            if (encoding == null) encoding = DefaultEncoding;
            // The StreamWriter is not disposed here, so the caller keeps ownership of the stream;
            // bytes reach it only once the returned XmlWriter is flushed, which the stream ToXml
            // overloads do.
            TextWriter streamWriter = new StreamWriter(stream, encoding);
            return CreateXmlWriter(streamWriter, encoding, settings);
        }

        public static XmlWriter CreateXmlWriter(TextWriter textWriter, System.Text.Encoding encoding = null, XmlWriterSettings settings = null)
        {
            if (encoding == null) encoding = DefaultEncoding;
            // A caller's settings object is changed in place: its Encoding is overwritten with the
            // chosen encoding, so settings carrying UTF-16 passed with a null encoding are left
            // set to UTF-8 after the call.
            if (settings == null) settings = GetXmlWriterSettings(encoding);
            else if (!Equals(settings.Encoding, encoding)) settings.Encoding = encoding;
            try
            {
                // Omitting the declaration switches the same settings object to fragment mode
                // without indentation, so a caller reusing it later sees those values too; an
                // exception while changing them goes to telemetry and the writer is still created
                // with the settings as they stand.
                if (settings.OmitXmlDeclaration)
                {
                    settings.ConformanceLevel = ConformanceLevel.Fragment;
                    settings.Indent = false;
                }
            }
            catch (Exception ex)
            {
                Api.TelemetryApi.Instance.SendException(ex);
            }
            return XmlWriter.Create(textWriter, settings);
        }

        #endregion

        #region CreateXmlReader

        /// <summary>
        /// Returns new settings per call; skipping comments, insignificant whitespace and
        /// processing instructions leaves the downstream readers mostly elements, attributes and
        /// text.
        /// </summary>
        public static XmlReaderSettings GetXmlReaderSettings()
        {
            return new XmlReaderSettings
            {
                IgnoreComments = true,
                IgnoreWhitespace = true,
                IgnoreProcessingInstructions = true,
                ConformanceLevel = ConformanceLevel.Auto,
                CheckCharacters = false
            };
        }

        public static XmlReader CreateXmlReader(Type type, Stream stream, System.Text.Encoding encoding = null, XmlReaderSettings settings = null)
        {
            if (encoding == null) encoding = DefaultEncoding;
            // The StreamReader is not disposed here, so the stream stays open while the returned
            // XmlReader is in use and closing it is left to the caller.
            TextReader streamReader = new StreamReader(stream, encoding);
            return CreateXmlReader(type, streamReader, settings);
        }

        public static XmlReader CreateXmlReader(Type type, TextReader textReader, XmlReaderSettings settings = null)
        {
            if (settings == null) settings = GetXmlReaderSettings();
            if (settings != null)
            {
                return XmlReader.Create(textReader, settings);
            }
            return XmlReader.Create(textReader);
        }

        public static void GetXmlRootAttributeValues<T>(out string name, out string nspace)
        {
            GetXmlRootAttributeValues(typeof(T), out name, out nspace);
        }

        /// <summary>
        /// Both outputs start as empty strings and stay so when the type is null or carries no
        /// XmlRoot attribute; otherwise they take the attribute's ElementName and Namespace exactly
        /// as set, which may be empty or null.
        /// </summary>
        public static void GetXmlRootAttributeValues(Type type, out string name, out string nspace)
        {
            name = string.Empty;
            nspace = string.Empty;
            var xmlRootAttribute = GetXmlRootAttribute(type);
            if (xmlRootAttribute == null) return;
            name = xmlRootAttribute.ElementName;
            nspace = xmlRootAttribute.Namespace;
        }

        public static XmlRootAttribute GetXmlRootAttribute<T>()
        {
            return GetXmlRootAttribute(typeof(T));
        }

        /// <summary>
        /// Looks only at attributes declared on the type itself (inherit is false), so an XmlRoot
        /// on a base class is not found; returns the first XmlRoot attribute, or null when there is
        /// none.
        /// </summary>
        public static XmlRootAttribute GetXmlRootAttribute(Type type)
        {
            if (type == null) return null;
            var customAttributes = type.GetCustomAttributes(typeof(XmlRootAttribute), false);
            if (customAttributes.Length == 0) return null;
            foreach (var customAttribute in customAttributes)
            {
                var xmlRootAttribute = customAttribute as XmlRootAttribute;
                if (xmlRootAttribute != null) return xmlRootAttribute;
            }
            return null;
        }

        #endregion

        #region TO XML RETURN
        /// <summary>
        /// Writes into a memory buffer through the stream overload, then decodes it with
        /// IoUtility.StreamReadString using the same encoding argument, so writing and reading
        /// agree on the bytes.
        /// </summary>
        public static string ToXml(
            object value,
            System.Text.Encoding encoding = null,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                ToXml(value, stream, encoding, rootAttribute, extraTypes, settings);
                // Writing leaves the position at the end of the buffer; without rewinding, the
                // read would start past the data.
                stream.Position = 0;
                return IoUtility.StreamReadString(stream, encoding);
            }
        }

        public static void ToXml(
            object value, Stream stream,
            System.Text.Encoding encoding = null,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {
            XmlWriter writer = CreateXmlWriter(stream, encoding, settings);
            ToXml(value, writer, rootAttribute, extraTypes);
        }

        /// <summary>
        /// A null value writes nothing at all, not even an empty root element; the serializer is
        /// built for the runtime type of the value, so a derived object is written with a
        /// serializer for its own type.
        /// </summary>
        public static void ToXml(
            object value, XmlWriter xmlWriter,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null)
        {
            if (value == null) return;
            var valueType = value.GetType();
            XmlSerializer serializer = CreateXmlSerializer(valueType, rootAttribute, extraTypes);
            SpiceXmlWriter
                .CreateSpiceXmlWriter(xmlWriter)
                .WriteObject(serializer, rootAttribute, value, valueType, extraTypes);
            try
            {
                // Flushing pushes buffered output into the stream before it is read; a failure is
                // reported and thrown again, so SaveXml's retry sees it.
                xmlWriter.Flush();
            }
            catch (Exception ex)
            {
                Api.TelemetryApi.Instance.SendException(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds its own XmlWriter over the text writer with a null encoding, so a caller's
        /// settings get UTF-8 written into their Encoding; it then flushes the text writer,
        /// reporting and rethrowing any failure.
        /// </summary>
        public static void ToXml(
            object value, TextWriter textWriter,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {
            if (value == null) return;
            var valueType = value.GetType();
            XmlSerializer serializer = CreateXmlSerializer(valueType, rootAttribute, extraTypes);
            SpiceXmlWriter
                .CreateSpiceXmlWriter(CreateXmlWriter(textWriter, null, settings))
                .WriteObject(serializer, rootAttribute, value, valueType, extraTypes);
            try
            {
                textWriter.Flush();
            }
            catch (Exception ex)
            {
                Api.TelemetryApi.Instance.SendException(ex);
                throw;
            }

        }

        #endregion

        #region TO XML GENERIC
        public static string ToXml<T>(
            T value,
            System.Text.Encoding encoding = null,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                ToXml<T>(value, stream, encoding, rootAttribute, extraTypes, settings);
                stream.Position = 0;
                return IoUtility.StreamReadString(stream, encoding);
            }
        }

        public static void ToXml<T>(
            T value, Stream stream,
            System.Text.Encoding encoding = null,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {
            XmlWriter writer = CreateXmlWriter(stream, encoding, settings);
            ToXml<T>(value, writer, rootAttribute, extraTypes, null);
        }

        public static void ToXml<T>(
            T value, XmlWriter xmlWriter,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {
            if (value == null) return;
            var type = typeof(T);
            var valueType = value.GetType();
            // The serializer, and so its cache key, follows the declared type T, falling back to
            // the runtime type only when ReflectionUtility.IsImplementationOf(typeof(T), runtime
            // type) is false.
            if (!ReflectionUtility.IsImplementationOf(type, valueType)) type = valueType;
            XmlSerializer serializer = CreateXmlSerializer(type, rootAttribute, extraTypes);
            SpiceXmlWriter
                .CreateSpiceXmlWriter(xmlWriter)
                .WriteObject(serializer, rootAttribute, value, type, extraTypes);
            try
            {
                xmlWriter.Flush();
            }
            catch (Exception ex)
            {
                Api.TelemetryApi.Instance.SendException(ex);
                throw;
            }
        }

        public static void ToXml<T>(
            T value, TextWriter textWriter,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {
            if (value == null) return;
            var type = typeof(T);
            var valueType = value.GetType();
            if (!ReflectionUtility.IsImplementationOf(type, valueType)) type = valueType;
            XmlSerializer serializer = CreateXmlSerializer(type, rootAttribute, extraTypes);
            SpiceXmlWriter
                .CreateSpiceXmlWriter(CreateXmlWriter(textWriter, textWriter.Encoding, settings))
                .WriteObject(serializer, rootAttribute, value, type, extraTypes);
            try
            {
                textWriter.Flush();
            }
            catch (Exception ex)
            {
                Api.TelemetryApi.Instance.SendException(ex);
                throw;
            }
        }
        #endregion

        #region FROM XML RETURN
        /// <summary>
        /// A null or empty string returns null without creating any reader; the StringReader is
        /// disposed once the value has been read.
        /// </summary>
        public static object FromXml(Type type, string xml,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlReaderSettings settings = null)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            using (var textReader = new StringReader(xml))
            {
                return FromXml(type, textReader, rootAttribute, extraTypes, settings);
            }
        }

        public static object FromXml(
            Type type, Stream stream,
            System.Text.Encoding encoding = null, 
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlReaderSettings settings = null)
        {
            if (encoding == null) encoding = DefaultEncoding;
            // Disposing the StreamReader at the end of the using block also closes the caller's
            // stream, so it cannot be read further after this call.
            using (TextReader streamReader = new StreamReader(stream, encoding))
            {
                return FromXml(type, streamReader, rootAttribute, extraTypes, settings);
            }
        }

        public static object FromXml(
            Type type, TextReader textReader,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlReaderSettings settings = null)
        {
            XmlReader xmlReader = XmlSerializationUtility.CreateXmlReader(type, textReader, settings);
            return FromXml(type, xmlReader, rootAttribute, extraTypes);
        }

        /// <summary>
        /// Every text-based non-generic FromXml ends here: the serializer comes from the cache, and
        /// SpiceXmlReader.ReadElementAsObject turns the element into an object of the given type.
        /// </summary>
        public static object FromXml(
            Type type, XmlReader xmlReader,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null)
        {
            XmlSerializer serializer = CreateXmlSerializer(type, rootAttribute, extraTypes);
            return SpiceXmlReader
                .CreateSpiceXmlReader(xmlReader)
                .ReadElementAsObject(type, serializer, extraTypes, rootAttribute);
        }
        #endregion

        #region FROM XML GENERIC
        /// <summary>
        /// Null or empty input gives default(T), null for reference types and zero or false for
        /// value types, so an empty string cannot be told apart from a serialized default value.
        /// </summary>
        public static T FromXml<T>(string xml,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlReaderSettings settings = null)
        {
            if (string.IsNullOrEmpty(xml)) return default(T);
            using (StringReader textReader = new StringReader(xml))
            {
                return FromXml<T>(textReader, rootAttribute, extraTypes, settings);
            }
        }

        public static T FromXml<T>(
            Stream stream,
            System.Text.Encoding encoding = null, 
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlReaderSettings settings = null)
        {
            if (encoding == null) encoding = DefaultEncoding;
            using (TextReader textReader = new StreamReader(stream, encoding))
            {
                return FromXml<T>(textReader, rootAttribute, extraTypes, settings);
            }
        }

        public static T FromXml<T>(
            TextReader textReader,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlReaderSettings settings = null)
        {
            var type = typeof(T);
            XmlReader xmlReader = XmlSerializationUtility.CreateXmlReader(type, textReader, settings);
            return FromXml<T>(xmlReader, rootAttribute, extraTypes);
        }

        public static T FromXml<T>(
            XmlReader xmlReader,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null)
        {

            var type = typeof(T);
            var serializer = CreateXmlSerializer(type, rootAttribute, extraTypes);
            return SpiceXmlReader
                .CreateSpiceXmlReader(xmlReader)
                .ReadElementAsObject<T>(serializer, extraTypes, rootAttribute);
        }
        #endregion

        #region LOAD/SAVE XML
        /// <summary>
        /// Returns null for an empty path or when IoUtility.FileExistsAndNotEmpty reports false, so
        /// a missing file and a zero-length file both read as no value rather than an error; the
        /// file is opened read-only with read sharing, and the encoding, UTF-8 by default, goes to
        /// IoUtility.StreamReaderOpenWithDetectedEncoding.
        /// </summary>
        public static object LoadXml(
            Type type, string path,
            System.Text.Encoding encoding = null, 
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlReaderSettings settings = null)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!IoUtility.FileExistsAndNotEmpty(path)) return null;
            if (encoding == null) encoding = DefaultEncoding;
            using (var streamReader = IoUtility.StreamReaderOpenWithDetectedEncoding(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, encoding))
            {
                return FromXml(type, streamReader, rootAttribute, extraTypes, settings);
            }
        }

        public static T LoadXml<T>(
            string path, 
            System.Text.Encoding encoding = null,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlReaderSettings settings = null)
        {
            if (string.IsNullOrEmpty(path)) return default(T);
            if (!IoUtility.FileExistsAndNotEmpty(path)) return default(T);
            if (encoding == null) encoding = DefaultEncoding;
            using (var streamReader = IoUtility.StreamReaderOpenWithDetectedEncoding(
                path, FileMode.Open, FileAccess.Read, FileShare.Read, encoding))
            {
                return FromXml<T>(streamReader, rootAttribute, extraTypes, settings);
            }
        }

        /// <summary>
        /// Makes at most three attempts to write the file. Each attempt calls
        /// IoUtility.FileSafeNormalAccessible(path, true) before opening and with false after a
        /// successful write; FileMode.Create replaces existing content and FileShare.None keeps
        /// other handles out during the write. With a null value ToXml returns before writing, so
        /// the opened file receives no XML.
        /// </summary>
        public static void SaveXml(
            object value, string path,
            System.Text.Encoding encoding = null, 
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {

            int i = 0;
            while (i < 3)
            {
                try
                {
                    IoUtility.FileSafeNormalAccessible(path, true);
                    using (var fileStream = IoUtility.FileGetStream(
                        path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        ToXml(value, fileStream, encoding, rootAttribute, extraTypes, settings);
                    }
                    IoUtility.FileSafeNormalAccessible(path, false);
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    // Trace: failures on attempts one and two set i to 1 and 2 and sleep for
                    // ConcurrencyUtility.SleepDuration; a third sets i to 3 and rethrows. Any
                    // other exception type leaves the loop at once, and
                    // FileSafeNormalAccessible(path, false) is then not called.
                    if (++i >= 3) throw;
                    System.Threading.Thread.Sleep(Utilities.ConcurrencyUtility.SleepDuration);
                }
                catch (System.IO.IOException)
                {
                    // IOException includes a file held open by another process, and is retried on
                    // the same counter as access errors.
                    if (++i >= 3) throw;
                    System.Threading.Thread.Sleep(Utilities.ConcurrencyUtility.SleepDuration);
                }
            }

        }

        /// <summary>
        /// Same three-attempt retry as SaveXml, but written through ToXml&lt;T&gt;, so the
        /// serializer follows the declared type.
        /// </summary>
        public static void SaveXml<T>(
            T value, string path,
            System.Text.Encoding encoding = null,
            XmlRootAttribute rootAttribute = null, Type[] extraTypes = null, XmlWriterSettings settings = null)
        {

            int i = 0;
            while (i < 3)
            {
                try
                {
                    IoUtility.FileSafeNormalAccessible(path, true);
                    using (var fileStream = IoUtility.FileGetStream(
                        path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        ToXml<T>(value, fileStream, encoding, rootAttribute, extraTypes, settings);
                    }
                    IoUtility.FileSafeNormalAccessible(path, false);
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    if (++i >= 3) throw;
                    System.Threading.Thread.Sleep(Utilities.ConcurrencyUtility.SleepDuration);
                }
                catch (System.IO.IOException)
                {
                    if (++i >= 3) throw;
                    System.Threading.Thread.Sleep(Utilities.ConcurrencyUtility.SleepDuration);
                }
            }

        }
        #endregion

        #region READ

        /// <summary>
        /// Read xml and call read item delegate
        /// </summary>
        public static void ReadXml(
            XmlReader xmlReader,
            XmlReadItemDelegate readItemDelegate)
        {
            // Takes the same static lock as the SpiceXmlReader overload it calls; Monitor locks
            // are reentrant, so nesting on one thread does not deadlock, but two threads reading
            // through ReadXml run one at a time, including time spent in the callback.
            lock (_readXmlSyncLock)
            {
                bool unused;
                // Reuses a SpiceXmlReader already tied to this XmlReader when there is one;
                // whether it was newly made is not needed here.
                var spiceXmlReader = SpiceXmlReader.GetOrCreateSpiceXmlReader(xmlReader, out unused);
                ReadXml(spiceXmlReader, readItemDelegate);
            }
        }

        private static readonly object _readXmlSyncLock = new object();

        /// <summary>
        /// Read xml from spice xml reader and call read item delegate
        /// </summary>
        public static void ReadXml(
            SpiceXmlReader reader,
            XmlReadItemDelegate readItemDelegate)
        {
            lock (_readXmlSyncLock)
            {
                // When reader.SkipNull() returns true the method returns at once, without calling
                // the callback or consuming an end element.
                if (reader.SkipNull()) return;

                int elementDepth = 0;
                // startDepth marks where reading began; elementDepth holds the depth of the latest
                // element node handed to the callback, so its own attributes can be told apart
                // from deeper content.
                int startDepth = reader.Depth;
                while (!reader.IsStartNodeEndElementOrOutside() && !reader.CancelRead)
                {
                    XmlNodeType nodeType = reader.NodeType;
                    // The loop does not advance past these node types itself, so the callback must
                    // move the reader on; a callback that leaves the reader on the same node makes
                    // the loop see that node again.
                    if (nodeType == XmlNodeType.Element
                            || nodeType == XmlNodeType.Attribute
                            || nodeType == XmlNodeType.Text)
                    {
                        if (nodeType == XmlNodeType.Element)
                            elementDepth = reader.Depth;

                        //Read item, which may be a node or attribute, or end element...
                        readItemDelegate(reader);

                        //Stop if we have moved past the original depth
                        if (startDepth > reader.Depth)
                            break;

                        //When we encounter element and previously was attribute, stop attributes as we don't need
                        //to read 'down' an object/elements -only immediate child attributes
                        if (nodeType == XmlNodeType.Attribute && reader.NodeType == XmlNodeType.Element && elementDepth == reader.Depth)
                            break;
                    }
                    else if (SpiceXmlReader.IsNodeTypeWhitespace(nodeType))
                    {
                        //When whitespace, first check if we should skip whitespace automatically
                        //If can't skip automatically, we must skip manually by getting next node...
                        if (reader.SkipWhitespace()) continue;
                        if (reader.ReadNextNode()) continue;
                        break; // No more work to be done...
                    }
                    else if (!reader.ReadNextNode())
                    {
                        break; // No more work to be done...
                    }
                }

                // Consumes the end tag of the starting element so the caller is left past it; on
                // cancellation this is skipped and the reader stays where the callback stopped.
                if (reader.IsStartNodeEndElement && !reader.CancelRead)
                    reader.ReadEndElement();
            }
        }
        #endregion

        /// <summary>
        /// Every serializer request goes through XmlSerializerCache, so repeated calls with the
        /// same type, extra types and root element name reuse one instance.
        /// </summary>
        private static XmlSerializer CreateXmlSerializer(Type type, XmlRootAttribute rootAttribute = null, Type[] extraTypes = null)
        {
            return XmlSerializerCache.Create(type, rootAttribute, extraTypes);
        }
    }

}
