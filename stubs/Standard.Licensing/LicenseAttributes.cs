// Stand-in for the Standard.Licensing library (not served by any registry): the named values of a
// licence section, such as its product features.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Standard.Licensing;

public sealed class LicenseAttributes
{
    private readonly XElement xml;

    public LicenseAttributes(XElement xml)
    {
        this.xml = xml;
    }

    public IDictionary<string, string> GetAll()
    {
        return xml.Elements().ToDictionary(x => (string) x.Attribute("name") ?? x.Name.LocalName, x => x.Value);
    }
}
