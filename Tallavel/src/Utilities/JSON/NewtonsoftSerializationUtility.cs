/*
 * Serializes objects to JSON and reads them back with Newtonsoft.Json. Most string, stream and
 * file overloads funnel down to a JsonWriter, TextWriter or JsonReader overload, which does the
 * work with a serializer from CreateJsonSerializer. Writers are indented, use ISO dates and leave
 * the target stream open, and readers leave their input open. The string ToJson overloads write
 * into a MemoryStream, rewind it and read the text back. LoadJson and SaveJson wrap the reader and
 * writer paths with file checks, and saving is tried up to three times; when no settings are
 * passed, each serializer gets a fresh settings object that ignores reference loops.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Tallavel.Utilities.Api;

namespace Tallavel.Utilities.JSON
{
    public static class NewtonsoftSerializationUtility
    {
        public static readonly Encoding DefaultEncoding = Encoding.UTF8; // Newtonsoft's WriterEncoding defaults to utf8

        /// <summary>
        /// Returns a new settings object on each call, so a caller can change it without affecting
        /// others; ReferenceLoopHandling.Ignore makes the serializer skip a property that points
        /// back to an object already being written instead of throwing.
        /// </summary>
        public static JsonSerializerSettings GetJsonSerializerSettings()
        {
            var settings = new JsonSerializerSettings();

            settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

            return settings;
        }
        
        // JsonWriter

        public static JsonWriter CreateJsonWriter(Stream stream, Encoding encoding = null)
        {
            // The StreamWriter built here is not disposed, and CloseOutput is false, so the
            // caller's stream stays open; data reaches it only through the Flush in ToJson.
            if (encoding == null)
                encoding = DefaultEncoding;

            return CreateJsonWriter(new StreamWriter(stream, encoding));
        }

        public static JsonWriter CreateJsonWriter(TextWriter textWriter)
        {
            var jsonWriter = new JsonTextWriter(textWriter);
            jsonWriter.Formatting = Formatting.Indented;
            jsonWriter.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            // FloatFormatHandling.DefaultValue writes NaN and infinity as the type's default, 0.0
            // for double and null for a nullable double, so the output stays valid JSON.
            jsonWriter.FloatFormatHandling = FloatFormatHandling.DefaultValue;
            jsonWriter.CloseOutput = false; // leave stream open after serializing
            return jsonWriter;
        }

        public static JsonReader CreateJsonReader(Type type, TextReader textReader)
        {
            var jsonReader = new JsonTextReader(textReader);
            jsonReader.CloseInput = false; // leave stream open after deserializing
            return jsonReader;
        }

        // JsonSerializer

        public static string ToJson(object value, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                ToJson(value, memoryStream, encoding, extraTypes, settings);
                // ToJson flushed the writer into the stream but left the position at the end, so
                // it must be rewound before reading; a null value writes nothing and leaves the
                // stream empty.
                memoryStream.Position = 0;

                return IoUtility.StreamReadString(memoryStream, encoding, false);
            }
        }

        public static void ToJson(object value, Stream stream, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            var jsonWriter = CreateJsonWriter(stream, encoding);
            ToJson(value, jsonWriter, extraTypes, settings);
        }

        public static void ToJson(object value, JsonWriter writer, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            // A null value is skipped entirely, so no JSON null literal is written.
            if (value == null) return;
            var serializer = CreateJsonSerializer(value.GetType(), extraTypes, settings);
            serializer.Serialize(writer, value);
            try
            {
                // Flushing pushes the writer's buffered text through to the underlying TextWriter
                // and stream; without it the string and file overloads would see missing or
                // cut-off output. A Flush failure is reported to telemetry rather than thrown.
                writer.Flush();
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
            }
        }

        /// <summary>
        /// The serializer builds its own JsonTextWriter around this TextWriter, so the indented
        /// formatting set in CreateJsonWriter does not apply on this path.
        /// </summary>
        public static void ToJson(object value, TextWriter writer, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            if (value == null) return;
            var serializer = CreateJsonSerializer(value.GetType(), extraTypes, settings);
            serializer.Serialize(writer, value);
            try
            {
                writer.Flush();
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
            }
        }

        /// <summary>
        /// Mirrors the object overload; a call with a statically typed argument binds here, while
        /// an argument typed as object binds to the non-generic version.
        /// </summary>
        public static string ToJson<T>(T value, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                ToJson(value, memoryStream, encoding, extraTypes, settings);
                memoryStream.Position = 0;

                return IoUtility.StreamReadString(memoryStream, encoding, false);
            }
        }

        public static void ToJson<T>(T value, Stream stream, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            var jsonWriter = CreateJsonWriter(stream, encoding);
            ToJson(value, jsonWriter, extraTypes, settings);
        }

        public static void ToJson<T>(T value, JsonWriter writer, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            // For a non-nullable value-type T this null check is always false, so such values are
            // always serialized.
            if (value == null) return;
            var serializer = CreateJsonSerializer(typeof(T), extraTypes, settings);
            serializer.Serialize(writer, value);
            try
            {
                writer.Flush();
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
            }
        }

        public static void ToJson<T>(T value, TextWriter writer, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            if (value == null) return;
            var serializer = CreateJsonSerializer(typeof(T), extraTypes, settings);
            serializer.Serialize(writer, value);
            try
            {
                writer.Flush();
            }
            catch (Exception e)
            {
                TelemetryApi.Instance.SendException(e);
            }
        }

        public static object FromJson(Type type, string json, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            // A null or empty string returns null without any parsing.
            if (string.IsNullOrEmpty(json))
                return null;

            using (TextReader textReader = new StringReader(json))
            {
                return FromJson(type, textReader, extraTypes, settings);
            }
        }

        public static object FromJson(Type type, Stream stream, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            if (encoding == null)
                encoding = DefaultEncoding;

            // Disposing the StreamReader at the end of this block also closes the caller's stream,
            // even though the JsonReader has CloseInput set to false.
            using (TextReader textReader = new StreamReader(stream, encoding))
            {
                return FromJson(type, textReader, extraTypes, settings);
            }
        }

        public static object FromJson(Type type, TextReader reader, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            JsonReader jsonReader = CreateJsonReader(type, reader);
            return FromJson(type, jsonReader, extraTypes, settings);
        }

        public static object FromJson(Type type, JsonReader reader, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            JsonSerializer serializer = CreateJsonSerializer(type, extraTypes, settings);

            object value = serializer.Deserialize(reader, type);

            // Deserialize can hand back a JObject instead of an instance of type; that JObject is
            // converted again with ToObject using the same serializer, so its settings and
            // converters apply to the second pass too.
            if (value != null && value.GetType() == typeof(Newtonsoft.Json.Linq.JObject))
                return ((Newtonsoft.Json.Linq.JObject)value).ToObject(type, serializer);
            else
                return value;
        }

        public static T FromJson<T>(string json, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            // default(T) is null for reference types and zero-valued for value types, e.g. 0 for
            // int.
            if (string.IsNullOrEmpty(json))
                return default(T);

            using (TextReader textReader = new StringReader(json))
            {
                return FromJson<T>(textReader, extraTypes, settings);
            }
        }

        public static T FromJson<T>(Stream stream, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            if (encoding == null)
                encoding = DefaultEncoding;

            using (TextReader textReader = new StreamReader(stream, encoding))
            {
                return FromJson<T>(textReader, extraTypes, settings);
            }
        }

        public static T FromJson<T>(TextReader reader, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            return FromJson<T>(CreateJsonReader(typeof(T), reader), extraTypes, settings);
        }

        public static T FromJson<T>(JsonReader reader, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            var serializer = CreateJsonSerializer(typeof(T), extraTypes, settings);
            // Unlike the Type overload, the result of Deserialize<T> is returned as is, with no
            // JObject conversion step.
            return serializer.Deserialize<T>(reader);
        }

        // Misc

        public static object LoadJson(Type type, string path, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            // Returns null when the path is null or empty or IoUtility.FileExistsAndNotEmpty
            // reports false, so to the caller a missing file looks the same as a file holding JSON
            // null.
            if (string.IsNullOrEmpty(path))
                return null;

            if (!IoUtility.FileExistsAndNotEmpty(path))
                return null;

            if (encoding == null)
                encoding = DefaultEncoding;

            // The encoding is passed on to IoUtility.StreamReaderOpenWithDetectedEncoding, and the
            // using block closes the file once deserializing ends.
            using (TextReader textReader = IoUtility.StreamReaderOpenWithDetectedEncoding(path, FileMode.Open, FileAccess.Read, FileShare.Read, encoding))
            {
                return FromJson(type, textReader, extraTypes, settings);
            }
        }

        public static T LoadJson<T>(string path, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            if (string.IsNullOrEmpty(path))
                return default(T);

            if (!IoUtility.FileExistsAndNotEmpty(path))
                return default(T);

            if (encoding == null)
                encoding = DefaultEncoding;

            using (TextReader textReader = IoUtility.StreamReaderOpenWithDetectedEncoding(path, FileMode.Open, FileAccess.Read, FileShare.Read, encoding))
            {
                return FromJson<T>(textReader, extraTypes, settings);
            }
        }

        public static void SaveJson(object value, string path, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            // Up to three attempts: an UnauthorizedAccessException or IOException on the first or
            // second attempt sleeps for ConcurrencyUtility.SleepDuration and loops, and the third
            // such failure is rethrown; any other exception leaves at once. For example, fail,
            // fail, succeed writes the file, while fail, fail, fail throws the third exception.
            int errorCount = 0;
            while (true)
            {
                try
                {

                    IoUtility.FileSafeNormalAccessible(path, true);

                    // FileMode.Create truncates an existing file and FileShare.None keeps other
                    // handles out while writing; a Flush failure inside ToJson is reported there
                    // and does not reach this retry loop.
                    using (FileStream stream = IoUtility.FileGetStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        ToJson(value, stream, encoding, extraTypes, settings);
                    }

                    IoUtility.FileSafeNormalAccessible(path, false);
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    errorCount++;
                    if (errorCount >= 3)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(ConcurrencyUtility.SleepDuration);
                        continue;
                    }
                }
                catch (IOException)
                {
                    errorCount++;
                    if (errorCount >= 3)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(ConcurrencyUtility.SleepDuration);
                        continue;
                    }
                }
            }
        }

        public static void SaveJson<T>(T value, string path, Encoding encoding = null, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            // Same three-attempt loop as SaveJson, differing only in calling the generic ToJson.
            int errorCount = 0;
            while (true)
            {
                try
                {

                    IoUtility.FileSafeNormalAccessible(path, true);

                    using (FileStream stream = IoUtility.FileGetStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        ToJson<T>(value, stream, encoding, extraTypes, settings);
                    }

                    IoUtility.FileSafeNormalAccessible(path, false);
                    break;
                }
                catch (UnauthorizedAccessException)
                {
                    errorCount++;
                    if (errorCount >= 3)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(ConcurrencyUtility.SleepDuration);
                        continue;
                    }
                }
                catch (IOException)
                {
                    errorCount++;
                    if (errorCount >= 3)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(ConcurrencyUtility.SleepDuration);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new serializer on every call from the supplied settings, or from a fresh
        /// GetJsonSerializerSettings object when settings is null.
        /// </summary>
        private static JsonSerializer CreateJsonSerializer(Type type, Type[] extraTypes = null, JsonSerializerSettings settings = null)
        {
            return JsonSerializer.Create(settings ?? GetJsonSerializerSettings());
        }
    }
}
