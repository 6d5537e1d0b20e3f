/*
 * Maps each XML template choice to a file name through its StringValue attribute.
 */
namespace KKMLib;

public enum XmlTemplate
{
    [StringValue("xml-check.xml")]
    Undefined,
    [StringValue("xml-dubai.xml")]
    Dubai,
    [StringValue("xml-kz.xml")]
    Kazakhstan
}
