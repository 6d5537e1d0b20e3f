/*
 * Describes the route-sheet XML for XmlSerializer: a templates root holding blank templates, with
 * their property and row mappings, plus termo layouts. LoadFrom parses the XML text, and Get picks
 * a template by blank name and links its termo layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace KKMLib.Printer
{
    [Serializable]
    [XmlRoot("templates")]
    public class TemplatesListConfig
    {
        [XmlElement("template")]
        public List<TemplateConfig> Templates { get; set; }
        [XmlElement("termo")]
        public List<TermoConfig> TermoTemplates { get; set; }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException when two templates share the name, or
        /// when two termo layouts share one template name; no match raises the Exception below.
        /// </summary>
        public TemplateConfig Get(string blankName)
        {
            var result = Templates.SingleOrDefault(o => o.BlankName == blankName);
            if (result == null)
            {
                throw new Exception($"Invalid blank name: {blankName}");
            }

            // This writes onto the cached TemplateConfig, so every caller sees the link; it is
            // null when no termo element matches HtmlTemplate.
            result.TermoTemplate = TermoTemplates.SingleOrDefault(o => o.TemplateName == result.HtmlTemplate);

            return result;
        }

        /// <summary>
        /// The argument is XML text, not a path; TemplateHelper passes the content read from
        /// route-sheet.xml.
        /// </summary>
        public static TemplatesListConfig LoadFrom(string file)
        {
            using (var reader = new StringReader(file))
            {
                var serializer = new XmlSerializer(typeof(TemplatesListConfig));
                return (TemplatesListConfig)serializer.Deserialize(reader);
            }
        }
    }

    public class TemplateConfig
    {
        [XmlAttribute("blank")]
        public string BlankName { get; set; }
        [XmlAttribute("html-template")]
        public string HtmlTemplate { get; set; }
        [XmlIgnore]
        public TermoConfig TermoTemplate { get; set; }
        [XmlIgnore]
        public BlankConfig BlankTemplate { get; set; }
        /// <summary>
        /// Attributes missing from the XML leave ints at 0 and strings null.
        /// </summary>
        [XmlAttribute("start-rows")]
        public int StartRows { get; set; }
        [XmlElement("property")]
        public List<TemplateProperty> SingleProperties { get; set; }
        [XmlElement("rows")]
        public List<TemplateRows> Rows { get; set; }
    }

    public class TemplateProperty
    {
        [XmlAttribute("row")]
        public int Row { get; set; }
        [XmlAttribute("col")]
        public int Col { get; set; }
        [XmlAttribute("format")]
        public string Format { get; set; }
        [XmlAttribute("spec")]
        public string Spec { get; set; }
        [XmlText]
        public string Name { get; set; }
    }

    public class TemplateRows
    {
        [XmlAttribute("start")]
        public int StartRow { get; set; }
        [XmlAttribute("test-col")]
        public int TestCol { get; set; }
        [XmlAttribute("key")]
        public string Key { get; set; }
        [XmlElement("property")]
        public List<TemplateProperty> Properties { get; set; }
    }
}
