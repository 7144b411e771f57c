using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Tallavel.Messaging;
using Tallavel.Utilities.XML;
using Xunit;

namespace Tallavel.Tests
{
    public class XmlTests
    {
        private static SpiceXmlReader Reader(string xml) =>
            SpiceXmlReader.CreateSpiceXmlReader(XmlReader.Create(new StringReader(xml), XmlSerializationUtility.GetXmlReaderSettings()));

        [Fact]
        public void ElementReadersStepIntoWrappersAndStayInsideTheirParent()
        {
            const string wrapped = "<Root><Wrapper><Items><string>a</string></Items></Wrapper><Next>n</Next></Root>";
            var reader = Reader(wrapped);
            reader.ReadStartElement("Root");
            Assert.Equal(new[] { "a" }, (List<string>)reader.ReadElementAsObject(typeof(List<string>), "Items"));
            Assert.Equal("n", reader.ReadElementAsString("Next"));

            reader = Reader(wrapped);
            reader.ReadStartElement("Root");
            Assert.Equal(new[] { "a" }, reader.ReadElementAsObject<List<string>>("Items"));
            Assert.Equal("n", reader.ReadElementAsString("Next"));

            reader = Reader("<Root><Outer><Item kind=\"x\"/></Outer><Next>n</Next></Root>");
            reader.ReadStartElement("Root");
            reader.ReadStartElement("Outer");
            Assert.Equal("", reader.ReadElementAsString("Item"));
            Assert.Equal(XmlNodeType.EndElement, reader.NodeType);
            Assert.Equal("Outer", reader.Name);

            reader = Reader("<Root><Value/></Root>");
            reader.ReadStartElement("Root");
            Assert.Null(reader.ReadElementAsNullableDouble("Value"));
        }

        [Fact]
        public void NullableDateTimeElementHoldsTheDateAndReadsBack()
        {
            var date = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var text = new StringBuilder();
            using (var writer = SpiceXmlWriter.CreateSpiceXmlWriter(XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true })))
            {
                writer.WriteStartElement("Root");
                writer.WriteElementNullableDateTime("When", date);
                writer.WriteElementNullableDateTime("Never", null);
                writer.WriteEndElement();
            }

            Assert.StartsWith("<Root><When>2020-01-02T03:04:05.0000000Z</When><Never ", text.ToString());
            var reader = Reader(text.ToString());
            reader.ReadStartElement("Root");
            Assert.Equal(date, reader.ReadElementAsNullableDateTime("When"));
            Assert.Null(reader.ReadElementAsNullableDateTime("Never"));
        }

        [Fact]
        public void WaitForHandleSetWithZeroMillisecondsReturnsAtOnce()
        {
            var wait = Task.Run(() => AppWaitHandle.WaitForHandleSet(0));

            Assert.True(wait.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(wait.Result);
        }
    }
}
