using System.Xml.Linq;
using ConnectorWFMV3;
using Xunit;

namespace ConnectorWFMV3.Tests
{
    public class ParseXmlTests
    {
        [Fact]
        public void Stray_ampersands_and_unescaped_links_are_escaped_and_entities_kept()
        {
            string text = WFMApiClient.PreprocessXml("<Name>A & B &amp; C &lt;x&gt; <mailto:a@b.c> <http://d.e/f?g=1&h=2> <https://s.e/></Name>");
            Assert.Equal("<Name>A &amp; B &amp; C &lt;x&gt; &lt;mailto:a@b.c&gt; &lt;http://d.e/f?g=1&amp;h=2&gt; &lt;https://s.e/&gt;</Name>", text);

            XDocument xdoc = WFMApiClient.ParseXml("<Response><Name>Smith & Co <mailto:s@co.nz></Name></Response>");
            Assert.Equal("Smith & Co <mailto:s@co.nz>", xdoc.Root.Element("Name").Value);
        }
    }
}
