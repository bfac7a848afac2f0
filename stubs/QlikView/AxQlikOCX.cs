// Stands in for AxQlikOCXLib.AxQlikOCX, the control wrapper that aximp generates for the dashboard
// OCX (ActiveX doesn't run here). It opens a document stand-in file instead of a dashboard document:
//
// <document>
//   <sheet id="SH01" name="Sales">
//     <object id="CH01" type="11" caption="Sales by region">
//       Region<TAB>Amount          (the object's table as text: one line per row, cells split by tabs,
//       North<TAB>10                the first line holds the labels)
//     </object>
//   </sheet>
//   <field name="Region" tables="Sales,Regions" total="2"><value>North</value><value>South</value></field>
// </document>
//
// Ids come back qualified as the engine gives them ("Document\SH01"); values are served through the
// QlikView interfaces that 007_QlikControl9 declares.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using QlikView;

namespace AxQlikOCXLib
{
    public class AxQlikOCX : Control, ISupportInitialize
    {
        public AxHost.State OcxState { get; set; }

        public Doc ActiveDocument { get; private set; }

        public Doc OpenDocument(string DocName, string UserName = "", string Password = "")
        {
            ActiveDocument = new StandInDoc(XElement.Load(DocName));
            return ActiveDocument;
        }

        public void BeginInit() { }

        public void EndInit() { }
    }

    class StandInDoc : Doc
    {
        readonly XElement doc;
        public StandInDoc(XElement doc) { this.doc = doc; }

        IEnumerable<XElement> FieldElements => doc.Elements("field");
        List<string> Tables => FieldElements.SelectMany(f => StandInFieldDescription.TablesOf(f)).Distinct().ToList();

        public SheetObject GetSheetObject(string _ObjectId) =>
            doc.Elements("sheet").Elements("object").Where(o => Unqualified(_ObjectId) == (string)o.Attribute("id")).Select(o => new StandInSheetObject(o)).FirstOrDefault();
        public Field GetField(string _FieldName, string _StateName) => Fields(_FieldName, _StateName);
        public Field Fields(string _Name, string _StateName) =>
            FieldElements.Where(f => (string)f.Attribute("name") == _Name).Select(f => new StandInField(f)).FirstOrDefault();
        public IFieldDescription GetFieldDescription(string _FieldName) =>
            FieldElements.Where(f => (string)f.Attribute("name") == _FieldName).Select(f => new StandInFieldDescription(f)).FirstOrDefault();
        public IArrayOfFieldDescription GetFieldDescriptions() => new StandInArray(FieldElements.Select(f => (object)new StandInFieldDescription(f)).ToList());
        public string GetTableName(int _Number) => Tables[_Number];
        public int GetTableCount() => Tables.Count;
        public string Evaluate(string _Expression) => throw new NotSupportedException("The document stand-in does not evaluate expressions.");
        public int NoOfSheets() => doc.Elements("sheet").Count();
        public Sheet GetSheet(string _SheetNameOrNumber) =>
            new StandInSheet(ByNameOrNumber(doc.Elements("sheet"), _SheetNameOrNumber, "name"));

        internal static string Unqualified(string id) => id.StartsWith("Document\\") ? id.Substring(9) : id;

        internal static XElement ByNameOrNumber(IEnumerable<XElement> items, string nameOrNumber, string nameAttribute) =>
            int.TryParse(nameOrNumber, out int number) ? items.ElementAt(number)
                : items.First(e => (string)e.Attribute(nameAttribute) == Unqualified(nameOrNumber) || (string)e.Attribute("id") == Unqualified(nameOrNumber));
    }

    class StandInSheet : Sheet, ISheetProperties
    {
        readonly XElement sheet;
        public StandInSheet(XElement sheet) { this.sheet = sheet; Name = (string)sheet.Attribute("name"); SheetId = "Document\\" + (string)sheet.Attribute("id"); }

        public string Name { get; set; }
        public string SheetId { get; set; }
        public ISheetProperties GetProperties() => this;
        public SheetObject SheetObjects(string _NameOrNumber) => new StandInSheetObject(StandInDoc.ByNameOrNumber(sheet.Elements("object"), _NameOrNumber, "id"));
        public int NoOfSheetObjects() => sheet.Elements("object").Count();
    }

    class StandInSheetObject : SheetObject, ICaption, IStringValue
    {
        readonly XElement obj;
        public StandInSheetObject(XElement obj) { this.obj = obj; v = (string)obj.Attribute("caption"); }

        public string v { get; set; }
        public IStringValue Name => this;
        public string GetObjectId() => "Document\\" + (string)obj.Attribute("id");
        public short GetObjectType() => (short)(int)obj.Attribute("type");
        public ICaption GetCaption() => this;
        public string GetTableAsText(bool _IncludeLabels)
        {
            var lines = obj.Value.Split('\n').Select(l => l.Trim(' ', '\r')).Where(l => l.Trim() != "");
            return string.Join("\r\n", _IncludeLabels ? lines : lines.Skip(1));
        }
        public IReturn1 DbGetTableInfo() => throw new NotSupportedException("The document stand-in has no table info.");
    }

    class StandInFieldDescription : IFieldDescription
    {
        public StandInFieldDescription(XElement field) { SrcTables = TablesOf(field); TotalCount = (long?)field.Attribute("total") ?? 0; }

        internal static string[] TablesOf(XElement field) => ((string)field.Attribute("tables") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        public object SrcTables { get; set; }
        public long TotalCount { get; set; }
    }

    class StandInField : Field
    {
        readonly XElement field;
        public StandInField(XElement field) { this.field = field; }

        public int GetValueCount(short _State) => field.Elements("value").Count();
        public IArrayOfFieldValue GetOptionalValues(int _MaxNoOfValues, bool _UseDefaultSortOrder)
        {
            var values = field.Elements("value").Select(e => (object)new StandInFieldValue { Text = e.Value });
            return new StandInArray((_MaxNoOfValues > 0 ? values.Take(_MaxNoOfValues) : values).ToList());
        }
    }

    class StandInFieldValue : IFieldValue
    {
        public string Text { get; set; }
    }

    class StandInArray : IArrayOfFieldDescription, IArrayOfFieldValue
    {
        readonly List<object> items;
        public StandInArray(List<object> items) { this.items = items; }

        public int Count => items.Count;
        IFieldDescription IArrayOfFieldDescription.this[int Index] => (IFieldDescription)items[Index];
        IFieldValue IArrayOfFieldValue.this[int Index] => (IFieldValue)items[Index];
    }
}
