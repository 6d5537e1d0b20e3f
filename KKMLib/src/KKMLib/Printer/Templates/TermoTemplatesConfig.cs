/*
 * Defines the XmlSerializer model of thermal-printer layouts: a TermoConfig or BlankConfig holds a
 * tree of TermoRow elements, each carrying texts, nested rows, tables, pictures and barcodes with
 * positions and sizes. TermoBlankPrinter walks these rows. It uses if to skip rows whose key is
 * absent, loop-key to repeat a row for each entry in a value list, and separator to add a divider
 * between repeats. Attributes left out of the XML give 0, false or null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace KKMLib.Printer
{

    public class TermoConfig
    {
        [XmlAttribute("template")]
        public string TemplateName { get; set; }
        [XmlElement("row")]
        public List<TermoRow> Rows { get; set; }
    }

    public class TermoRow
    {
        [XmlElement("text")]
        public List<TermoRowText> Texts { get; set; }
        /// <summary>
        /// Nested rows make this a tree; in TermoBlankPrinter a row with children draws only its
        /// children, each filtered by its own if attribute.
        /// </summary>
        [XmlElement("row")]
        public List<TermoRow> Rows { get; set; }
        [XmlElement("table")]
        public List<Table> Tables { get; set; }
        [XmlAttribute("height")]
        public int Height { get; set; }
        /// <summary>
        /// Names a list in TemplateValues.RowsValues; the row is drawn once per entry, using that
        /// entry's values.
        /// </summary>
        [XmlAttribute("loop-key")]
        public string LoopKey { get; set; }
        [XmlAttribute("hr")]
        public float HrHeight { get; set; }
        /// <summary>
        /// Has no Xml attribute, so XmlSerializer maps it to a child element named Border rather
        /// than to an attribute.
        /// </summary>
        public int Border { get; set; }
        /// <summary>
        /// Holds a value key: a top-level row is skipped when the key is absent, and a nested row
        /// is also skipped when the key's value is blank.
        /// </summary>
        [XmlAttribute("if")]
        public string IfAttribute { get; set; }
        [XmlAttribute("auto-height")]
        public bool IsAutoHeight { get; set; }
        /// <summary>
        /// When true, a separator item is emitted before each looped entry except the first.
        /// </summary>
        [XmlAttribute("separator")]
        public bool IsSeparator { get; set; }
        [XmlElement("picture")]
        public List<Picture> Pictures { get; set; }
        [XmlElement("barcode")]
        public List<BarcodePicture> Barcodes { get; set; }
    }

    public class TermoRowText
    {
        [XmlAttribute("size")]
        public int FontSize { get; set; }
        [XmlAttribute("x")]
        public int X { get; set; }
        [XmlAttribute("y")]
        public int Y { get; set; }
        [XmlAttribute("margin-top")]
        public string SMarginTop { get; set; }
        /// <summary>
        /// Parses the margin-top text on each read: an absent or empty value gives null, "5" gives
        /// 5, and non-numeric text throws FormatException.
        /// </summary>
        public int? MarginTop => !string.IsNullOrEmpty(SMarginTop) ? int.Parse(SMarginTop) : (int?) null;
        [XmlAttribute("text")]
        public string Text { get; set; }
        [XmlAttribute("var")]
        public string Var { get; set; }
        [XmlAttribute("bold")]
        public bool IsBold { get; set; }
        [XmlAttribute("if")]
        public string IfAttribute { get; set; }
        [XmlAttribute("bold-if")]
        public string BoldIfAttribute { get; set; }
        [XmlAttribute("width")]
        public int Width { get; set; }
        [XmlAttribute("allignemnt")]
        public string Allignment { get; set; }
        [XmlAttribute("highlight")]
        public string Highlight { get; set; }
    }

    [Serializable]
    [XmlRoot("blank")]
    public class BlankConfig
    {
        [XmlAttribute("template")]
        public string TemplateName { get; set; }
        [XmlElement("row")]
        public List<TermoRow> Rows { get; set; }

        /// <summary>
        /// With the constructor private, instances come from GetFromString, which parses XML text
        /// with a blank root element.
        /// </summary>
        private BlankConfig() { }
        
        public static BlankConfig GetFromString(string template)
        {
            using (var reader = new StringReader(template))
            {
                var serializer = new XmlSerializer(typeof(BlankConfig));
                return (BlankConfig)serializer.Deserialize(reader);
            }
        }
    }

    public class Table
    {
        [XmlAttribute("border-width")]
        public int BorderWidth { get; set; }
        [XmlAttribute("x")]
        public int X { get; set; }
        [XmlAttribute("y")]
        public int Y { get; set; }
        [XmlAttribute("if")]
        public string IfAttribute { get; set; }
        [XmlElement("trow")]
        public List<TableRow> Rows { get; set; }
    }

    public class TableRow
    {
        [XmlElement("tcell")]
        public List<TableCell> Cells { get; set; }
        [XmlAttribute("size")]
        public int Size { get; set; }
        [XmlAttribute("looped")]
        public bool Looped { get; set; }
        [XmlAttribute("var")]
        public string Var { get; set; }
    }

    public class TableCell
    {
        [XmlAttribute("text")]
        public string Text { get; set; }
        [XmlAttribute("var")]
        public string Var { get; set; }
        [XmlAttribute("size")]
        public int Size { get; set; }
        [XmlAttribute("font-size")]
        public int FontSize { get; set; }
        [XmlAttribute("bold")]
        public bool Bold { get; set; }
    }

    public class Picture
    {
        [XmlAttribute("src")]
        public string Source { get; set; }
        [XmlAttribute("x")]
        public int X { get; set; }
        [XmlAttribute("y")]
        public int Y { get; set; }
        [XmlAttribute("width")]
        public int Width { get; set; }
        [XmlAttribute("height")]
        public int Height { get; set; }
    }

    public class BarcodePicture
    {        
        [XmlAttribute("x")]
        public int X { get; set; }
        [XmlAttribute("y")]
        public int Y { get; set; }
        [XmlAttribute("width")]
        public int Width { get; set; }
        [XmlAttribute("height")]
        public int Height { get; set; }
        [XmlAttribute("type")]
        public string Type { get; set; }
        [XmlAttribute("var")]
        public string VarName { get; set; }
    }

    
}
