/*
 * Wraps another XmlWriter and forwards every core write to it. It adds typed helpers that write
 * dates, enums, booleans, GUIDs, base64 data, type names and whole objects as attributes or
 * elements. A missing element value is marked with xsi:nil="true", while the attribute helpers
 * write a null value instead. Text going through WriteString, which the inherited string helpers
 * use, first has characters that XML 1.0 cannot hold removed. Objects are serialized with an
 * XmlSerializer from XmlSerializerCache straight into the wrapped writer, and closing or disposing
 * the wrapper also ends the wrapped writer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;


namespace Tallavel.Utilities.XML
{

    public class SpiceXmlWriter : XmlWriter
    {
        /// <summary>
        /// Discards the created flag. The other overload tells the caller whether a new wrapper,
        /// which disposes the inner writer along with itself, was made.
        /// </summary>
        public static SpiceXmlWriter GetOrCreateSpiceXmlWriter( XmlWriter writer ) { return GetOrCreateSpiceXmlWriter( writer, out bool created ); }

        /// <summary>
        /// An existing SpiceXmlWriter is returned as is, with created false. Any other writer gets
        /// a new wrapper and created true.
        /// </summary>
        public static SpiceXmlWriter GetOrCreateSpiceXmlWriter( XmlWriter writer, out bool created )
        {
            created = false;
            if ( writer is SpiceXmlWriter spiceWriter ) { return spiceWriter; }
            created = true;
            return CreateSpiceXmlWriter( writer );
        }

        public static SpiceXmlWriter CreateSpiceXmlWriter( XmlWriter xmlWriter )
        {
            return new SpiceXmlWriter( xmlWriter );
        }

        /// <summary>
        /// The innermost writer that receives all output. It is never a SpiceXmlWriter itself,
        /// because the constructor unwraps nested wrappers.
        /// </summary>
        public XmlWriter XmlWriter { get; }

        public SpiceXmlWriter( XmlWriter xmlWriter )
        {
            // Follows the XmlWriter links until it reaches a writer that is not a SpiceXmlWriter,
            // so wrapping a wrapper adds no further layer of forwarding.
            for ( ; xmlWriter is SpiceXmlWriter spice; xmlWriter = spice.XmlWriter ) { }
            XmlWriter = xmlWriter;
        }

        #region WriteAttributes

        /// <summary>
        /// AdjustToUniversal first passes the value through DateTimeUtility.ConvertToKind with
        /// DateTimeKind.Utc. With RoundtripKind, the default, the "o" format gives ISO 8601
        /// round-trip text with fractional seconds and the kind shown as Z, a local offset, or
        /// nothing. Without RoundtripKind, value.ToString() is written in the current culture.
        /// </summary>
        public void WriteAttributeDateTime( string name, DateTime value, DateTimeStyles style = DateTimeStyles.RoundtripKind )
        {
            if ( ( style & DateTimeStyles.AdjustToUniversal ) == DateTimeStyles.AdjustToUniversal )
            {
                value = DateTimeUtility.ConvertToKind( value, DateTimeKind.Utc );
            }

            if ( ( style & DateTimeStyles.RoundtripKind ) == DateTimeStyles.RoundtripKind )
            {
                WriteAttributeString( name, value.ToString( "o" ) );
            }
            else if ( ( style & DateTimeStyles.None ) == DateTimeStyles.None )
            {
                WriteAttributeString( name, value.ToString() );
            }
            else
            {
                WriteAttributeString( name, value.ToLongDateString() );
            }
        }

        /// <summary>
        /// Unlike the element writers, no value gives the attribute a null value rather than an
        /// xsi:nil marker.
        /// </summary>
        public void WriteAttributeNullableDateTime( string name, DateTime? value, DateTimeStyles style = DateTimeStyles.RoundtripKind )
        {
            if ( value.HasValue )
            {
                WriteAttributeDateTime( name, value.Value, style );
            }
            else
            {
                WriteAttributeString( name, null );
            }
        }

        /// <summary>
        /// bool is a struct, so it goes through the enum writer. true becomes "True", or "true"
        /// with lowerCase, which is the form XML Schema uses for booleans.
        /// </summary>
        public void WriteAttributeBool( string name, bool value, bool lowerCase = false ) { WriteAttributeEnum( name, value, lowerCase ); }

        public void WriteAttributeNullableBool( string name, bool? value, bool lowerCase = false ) { WriteAttributeNullableEnum( name, value, lowerCase ); }

        /// <summary>
        /// For an enum, ToString() gives the member name, or the number when no member matches.
        /// </summary>
        public void WriteAttributeEnum<T>( string name, T value, bool lowerCase = false ) where T : struct
        {
            WriteAttributeString( name, lowerCase ? value.ToString().ToLower() : value.ToString() );
        }

        public void WriteAttributeNullableEnum<T>( string name, T? value, bool lowerCase = false ) where T : struct
        {
            if ( value.HasValue )
            {
                WriteAttributeString( name, ( lowerCase ) ? value.Value.ToString().ToLower() : value.Value.ToString() );
            }
            else
            {
                WriteAttributeString( name, null );
            }
        }

        /// <summary>
        /// The assembly-qualified name includes the assembly, so Type.GetType can resolve it again.
        /// A null type writes the attribute with a null value.
        /// </summary>
        public void WriteAttributeType( Type value, string name = "type" ) { WriteAttributeString( name, value?.AssemblyQualifiedName ); }

        #endregion WriteAttributes



        #region WriteElements

        /// <summary>
        /// Always opens and closes the element. A value that SafeValue.IsNull reports as null and
        /// an empty string are both written as xsi:nil, so they look the same in the output. Other
        /// values go through WriteValue.
        /// </summary>
        public void WriteElement( string name, object value = null )
        {
            WriteStartElement( name );

            bool nullValue = false;

            if ( SafeValue.IsNull( value ) )
            {
                nullValue = true;
            }
            else if ( value is string str && string.IsNullOrEmpty( str ) )
            {
                nullValue = true;
            }

            if ( nullValue )
            {
                WriteNullTagLiteral();
            }
            else
            {
                WriteValue( value );
            }

            WriteEndElement();
        }

        /// <summary>
        /// Only SafeValue.IsNull is tested here, not emptiness. The text goes out as a CDATA
        /// section through the wrapped writer's WriteCData, so it skips the character filter in
        /// WriteString.
        /// </summary>
        public void WriteElementCData( string name, string value )
        {
            WriteStartElement( name );

            if ( SafeValue.IsNull( value ) )
            {
                WriteNullTagLiteral();
            }
            else
            {
                WriteCData( value );
            }

            WriteEndElement();
        }

        /// <summary>
        /// Guid.ToString() gives the hyphenated form of 32 hex digits.
        /// </summary>
        public void WriteElementGuid( string name, Guid value ) { WriteElementString( name, value.ToString() ); }

        public void WriteElementNullableGuid( string name, Guid? value )
        {
            if ( SafeValue.IsNull( value ) )
            {
                WriteElement( name );
            }
            else { WriteElementGuid( name, value.Value ); }
        }

        /// <summary>
        /// No value gives a nil element. A value is written with its ToString(), which for numbers
        /// follows the current culture.
        /// </summary>
        public void WriteElementNullable<T>( string name, T? value ) where T : struct
        {
            if ( SafeValue.IsNull( value ) || !value.HasValue )
            {
                WriteElement( name );
            }
            else { WriteElementString( name, value.ToString() ); }
        }

        /// <summary>
        /// A null buffer gives a nil element. Otherwise count bytes starting at index are written
        /// as base64 text inside the element.
        /// </summary>
        public void WriteElementBase64( string name, byte[] buffer, int index, int count )
        {
            if ( buffer == null )
            {
                WriteElement( name );
            }
            else
            {
                WriteStartElement( name );
                WriteBase64( buffer, index, count );
                WriteEndElement();
            }
        }

        /// <summary>
        /// Same formatting rules as WriteAttributeDateTime, written as element text through
        /// WriteElementString.
        /// </summary>
        public void WriteElementDateTime( string name, DateTime value, DateTimeStyles style = DateTimeStyles.RoundtripKind )
        {
            if ( ( style & DateTimeStyles.AdjustToUniversal ) == DateTimeStyles.AdjustToUniversal )
            {
                value = DateTimeUtility.ConvertToKind( value, DateTimeKind.Utc );
            }

            if ( ( style & DateTimeStyles.RoundtripKind ) == DateTimeStyles.RoundtripKind )
            {
                WriteElementString( name, value.ToString( "o" ) );
            }
            else if ( ( style & DateTimeStyles.None ) == DateTimeStyles.None )
            {
                WriteElementString( name, value.ToString() );
            }
            else
            {
                WriteElementString( name, value.ToLongDateString() );
            }
        }

        /// <summary>
        /// A value is written as WriteElementDateTime writes it; no value gives a nil element.
        /// </summary>
        public void WriteElementNullableDateTime( string name, DateTime? value, DateTimeStyles style = DateTimeStyles.RoundtripKind )
        {
            if ( value.HasValue )
            {
                WriteElementDateTime( name, value.Value, style );
            }
            else
            {
                WriteElement( name );
            }
        }

        public void WriteElementBool( string name, bool value, bool lowerCase = false ) { WriteElementEnum( name, value, lowerCase ); }

        public void WriteElementNullableBool( string name, bool? value, bool lowerCase = false ) { WriteElementNullableEnum( name, value, lowerCase ); }

        /// <summary>
        /// Unlike the nullable variant, a value is always written, since a non-nullable struct
        /// cannot be missing.
        /// </summary>
        public void WriteElementEnum<T>( string name, T value, bool lowerCase = false ) where T : struct
        {
            WriteStartElement( name );

            WriteValue( ( lowerCase ) ? value.ToString().ToLower() : value.ToString() );

            WriteEndElement();
        }

        /// <summary>
        /// The element is opened before the check, so no value still produces the element, holding
        /// only xsi:nil="true".
        /// </summary>
        public void WriteElementNullableEnum<T>( string name, T? value, bool lowerCase = false ) where T : struct
        {
            WriteStartElement( name );

            if ( value.HasValue )
            {
                WriteValue( ( lowerCase ) ? value.Value.ToString().ToLower() : value.Value.ToString() );
            }
            else
            {
                WriteNullTagLiteral();
            }


            WriteEndElement();
        }

        /// <summary>
        /// A null type gives an element with no text, not a nil element as WriteElement would.
        /// </summary>
        public void WriteElementType( Type value, string name = "type" ) { WriteElementString( name, value?.AssemblyQualifiedName ); }

        /// <summary>
        /// Serializes against typeof(T), the declared type, while the object overloads use
        /// value.GetType(). A non-empty name becomes the root element name through an
        /// XmlRootAttribute. An empty name leaves the choice of root to the serializer for that
        /// type.
        /// </summary>
        public void WriteObject<T>( string name, T value = null, Type[] extraTypes = null ) where T : class
        {
            if ( SafeValue.IsNull( value ) ) //found I should check here instead of later, as later has to instantiate an xml serializer
            {
                WriteElement( name );
            }
            else
            {
                if ( !string.IsNullOrEmpty( name ) )
                {
                    XmlRootAttribute attribute = new XmlRootAttribute( name );
                    WriteObject<T>( attribute, value, extraTypes );
                }
                else
                {
                    //We dont will pass in a null attribute even if we have one so we can re-use the cached serializer (#OptimizeBack)
                    Type type = typeof( T );
                    XmlSerializer serializer = XmlSerializerCache.Create( type, null, extraTypes );

                    WriteObject( serializer, null, value, type, extraTypes );
                }
            }
        }


        /// <summary>
        /// rootAttribute must not be null, because a null value reads its ElementName to name the
        /// nil element.
        /// </summary>
        public void WriteObject<T>( XmlRootAttribute rootAttribute, T value = null, Type[] extraTypes = null ) where T : class
        {
            if ( SafeValue.IsNull( value ) ) //found I should check here instead of later, as later has to instantiate an xml serializer
            {
                WriteElement( rootAttribute.ElementName );
            }
            else
            {
                Type type = typeof( T );
                XmlSerializer serializer = XmlSerializerCache.Create( type, rootAttribute, extraTypes );

                WriteObject( serializer, rootAttribute, value, type, extraTypes );
            }
        }

        /// <summary>
        /// Uses the runtime type of value, so the serializer matches the actual object rather than
        /// the static type at the call site.
        /// </summary>
        public void WriteObject( string name, object value = null, Type[] extraTypes = null )
        {
            if ( SafeValue.IsNull( value ) ) //found I should check here instead of later, as later has to instantiate an xml serializer
            {
                WriteElement( name );
            }
            else
            {
                if ( !string.IsNullOrEmpty( name ) )
                {
                    XmlRootAttribute attribute = new XmlRootAttribute( name );
                    WriteObject( attribute, value, extraTypes );
                }
                else
                {
                    //We don't pass in a null attribute even if we have one so we can re-use the cached serializer (#OptimizeBack)
                    Type type = value.GetType();
                    XmlSerializer serializer = XmlSerializerCache.Create( type, null, extraTypes );

                    WriteObject( serializer, null, value, type, extraTypes );
                }
            }
        }


        /// <summary>
        /// As with the generic form, rootAttribute must not be null when value is null.
        /// </summary>
        public void WriteObject( XmlRootAttribute rootAttribute, object value = null, Type[] extraTypes = null )
        {
            if ( SafeValue.IsNull( value ) ) //found I should check here instead of later, as later has to instantiate an xml serializer
            {
                WriteElement( rootAttribute.ElementName );
            }
            else
            {
                Type type = value.GetType();
                XmlSerializer serializer = XmlSerializerCache.Create( type, rootAttribute, extraTypes );

                WriteObject( serializer, rootAttribute, value, type, extraTypes );
            }
        }

        /// <summary>
        /// Serializes straight to the wrapped writer, so serialized text does not pass through this
        /// class's WriteString filter.
        /// </summary>
        internal void WriteObject( XmlSerializer serializer, XmlRootAttribute rootAttribute, object value = null, Type valueType = null, Type[] extraTypes = null )
        {
            serializer.Serialize( XmlWriter, value );
        }

        /// <summary>
        /// Writes nil="true" in the XML Schema instance namespace, and the wrapped writer chooses
        /// or declares its prefix. It must run while an element's start tag is still open, before
        /// any content.
        /// </summary>
        public void WriteNullTagLiteral()
        {
            WriteAttributeString( "nil", "http://www.w3.org/2001/XMLSchema-instance", "true" );
        }

        #endregion WriteElements

        private string CheckUnicodeString( string value )
        {
            if ( value == null )
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();

            foreach ( char ch in value )
            {
                if ( ch > 65533 )
                {
                    continue;
                }

                if ( ch >= ' ' || ch == '\t' || ch == '\n' || ch == '\r' )
                {
                    builder.Append( ch );
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Every string write, including those from the inherited WriteElementString and
        /// WriteAttributeString, is filtered here before it reaches the wrapped writer. The other
        /// overrides forward unchanged.
        /// </summary>
        public override void WriteString( string value )
        {
            string cleaned = CheckUnicodeString( value );
            XmlWriter.WriteString( cleaned );
        }

        public override void Flush() { XmlWriter.Flush(); }

        public override string LookupPrefix( string ns ) { return XmlWriter.LookupPrefix( ns ); }

        public override void WriteBase64( byte[] buffer, int index, int count ) { XmlWriter.WriteBase64( buffer, index, count ); }

        public override void WriteCData( string text ) { XmlWriter.WriteCData( text ); }

        public override void WriteCharEntity( char ch ) { XmlWriter.WriteCharEntity( ch ); }

        public override void WriteChars( char[] buffer, int index, int count ) { XmlWriter.WriteChars( buffer, index, count ); }

        public override void WriteComment( string text ) { XmlWriter.WriteComment( text ); }

        public override void WriteDocType( string name, string pubid, string sysid, string subset ) { XmlWriter.WriteDocType( name, pubid, sysid, subset ); }

        public override void WriteStartAttribute( string prefix, string localName, string ns ) { XmlWriter.WriteStartAttribute( prefix, localName, ns ); }

        public override void WriteEndAttribute() { XmlWriter.WriteEndAttribute(); }

        public override void WriteEndDocument() { XmlWriter.WriteEndDocument(); }

        public override void WriteStartElement( string prefix, string localName, string ns ) { XmlWriter.WriteStartElement( prefix, localName, ns ); }

        /// <summary>
        /// With writeNullAttributes true, xsi:nil is added to the still-open element just before it
        /// closes, which only works if nothing has been written inside it yet.
        /// </summary>
        public void WriteEndElement( bool writeNullAttributes )
        {
            if ( writeNullAttributes )
            {
                WriteNullTagLiteral();
            }

            XmlWriter.WriteEndElement();
        }

        /// <summary>
        /// The element helpers all end here with false, so no nil is added on close.
        /// </summary>
        public override void WriteEndElement() { WriteEndElement( false ); }

        public override void WriteEntityRef( string name ) { XmlWriter.WriteEntityRef( name ); }

        public override void WriteFullEndElement() { XmlWriter.WriteFullEndElement(); }

        public override void WriteProcessingInstruction( string name, string text ) { XmlWriter.WriteProcessingInstruction( name, text ); }

        public override void WriteRaw( string data ) { XmlWriter.WriteRaw( data ); }

        public override void WriteRaw( char[] buffer, int index, int count ) { XmlWriter.WriteRaw( buffer, index, count ); }

        public override void WriteStartDocument( bool standalone ) { XmlWriter.WriteStartDocument( standalone ); }

        public override void WriteStartDocument() { XmlWriter.WriteStartDocument(); }

        public override WriteState WriteState { get { return XmlWriter.WriteState; } }

        public override void WriteSurrogateCharEntity( char lowChar, char highChar ) { XmlWriter.WriteSurrogateCharEntity( lowChar, highChar ); }

        public override void WriteWhitespace( string ws ) { XmlWriter.WriteWhitespace( ws ); }

        /// <summary>
        /// Closing this wrapper also closes the wrapped writer.
        /// </summary>
        public override void Close()
        {
            base.Close();
            XmlWriter.Close();
        }

        /// <summary>
        /// Disposing the wrapper also disposes the wrapped writer, so the wrapper takes ownership
        /// of the writer it wraps.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            XmlWriter.Dispose();
        }
    }
}
