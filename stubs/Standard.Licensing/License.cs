// Stand-in for the Standard.Licensing library (not served by any registry): a licence read from
// its XML text, with the parts the loader reads (customer, expiry, product features).
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Standard.Licensing;

public sealed class License
{
    private readonly XElement xml;

    private License(XElement xml)
    {
        this.xml = xml;
    }

    public Guid Id => Guid.TryParse(xml.Element("Id")?.Value, out var id) ? id : Guid.Empty;

    public LicenseType Type => Enum.TryParse<LicenseType>(xml.Element("Type")?.Value, out var type) ? type : LicenseType.Trial;

    public Customer Customer => xml.Element("Customer") is { } customer ? new Customer(customer.Element("Name")?.Value, customer.Element("Email")?.Value) : null;

    public LicenseAttributes ProductFeatures => xml.Element("ProductFeatures") is { } features ? new LicenseAttributes(features) : null;

    public DateTime Expiration => DateTime.TryParse(xml.Element("Expiration")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : DateTime.MaxValue;

    public string Signature => xml.Element("Signature")?.Value;

    public static License Load(string xmlString)
    {
        return new License(XElement.Parse(xmlString));
    }

    public override string ToString()
    {
        return xml.ToString();
    }
}
