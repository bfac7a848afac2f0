/*
 * Declares the COM interfaces and one enum through which managed code reads a QlikView document.
 * From Doc a caller reaches sheets, sheet objects, fields, field descriptions, table names and
 * expression results. From Sheet it reaches that sheet's objects, and from SheetObject it reaches
 * the object's id, type code, caption, table text and column info. TypeIdentifier with ComImport
 * and a Guid makes each interface match the COM type with that identity, so those Guids must stay
 * unchanged. Each DispId binds a member to one dispatch identifier of the COM type.
 */
#pragma warning disable 1591

namespace QlikView
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// The root interface: callers start here and look things up by id, name or number string.
    /// </summary>
    [TypeIdentifier()]
    [Guid("6054A036-415E-11D1-934D-0040333C91CC")]
    [ComImport()]
    [DefaultMember("Name")]
    public interface Doc
    {
        /// <summary>
        /// BStr marshaling converts the .NET string to a COM BSTR for the call, and Interface
        /// marshaling returns the object as a COM interface pointer.
        /// </summary>
        [DispId(1610743808)]
        [return: MarshalAs(UnmanagedType.Interface)]
        SheetObject GetSheetObject([In][MarshalAs(UnmanagedType.BStr)] string _ObjectId);
        /// <summary>
        /// _StateName carries Optional, so C# callers may leave it out.
        /// </summary>
        [DispId(1610743818)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Field GetField([In][MarshalAs(UnmanagedType.BStr)] string _FieldName, [In][Optional()][MarshalAs(UnmanagedType.BStr)] string _StateName);
        [DispId(1610743819)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IFieldDescription GetFieldDescription([In][MarshalAs(UnmanagedType.BStr)] string _FieldName);
        /// <summary>
        /// GetTableName takes a number and GetTableCount gives how many tables there are, so the
        /// two are used together to list tables.
        /// </summary>
        [DispId(1610743831)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetTableName([In] int _Number);
        [DispId(1610743832)]
        int GetTableCount();
        /// <summary>
        /// The expression's result comes back as a string, whatever its kind.
        /// </summary>
        [DispId(1610743839)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string Evaluate([In][MarshalAs(UnmanagedType.BStr)] string _Expression);
        /// <summary>
        /// NoOfSheets gives the sheet count, and GetSheet takes a name or number as a string.
        /// </summary>
        [DispId(1610743856)]
        int NoOfSheets();
        /// <summary>
        /// Same parameters and return type as GetField, under a different DispId.
        /// </summary>
        [DispId(1610743871)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Field Fields([In][MarshalAs(UnmanagedType.BStr)] string _Name, [In][Optional()][MarshalAs(UnmanagedType.BStr)] string _StateName);
        [DispId(1610743896)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IArrayOfFieldDescription GetFieldDescriptions();
        [DispId(1610743948)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Sheet GetSheet([In][MarshalAs(UnmanagedType.BStr)] string _SheetNameOrNumber);
    }

    [Guid("5976683C-415E-11D1-934D-0040333C91CC")]
    [TypeIdentifier()]
    [ComImport()]
    public interface Field
    {
        [DispId(1610743816)]
        int GetValueCount([In] short _State);
        /// <summary>
        /// Both parameters are Optional, so a bare call passes neither a limit nor a sort choice.
        /// </summary>
        [DispId(1610743820)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IArrayOfFieldValue GetOptionalValues([In][Optional()] int _MaxNoOfValues, [In][Optional()] bool _UseDefaultSortOrder);
    }

    [Guid("8AC6AABE-415E-11D1-934D-0040333C91CC")]
    [TypeIdentifier()]
    [DefaultMember("Item")]
    [ComImport()]
    public interface IArrayOfFieldAttributes
    {
        /// <summary>
        /// Only the element count is exposed for this collection.
        /// </summary>
        int Count { [DispId(1610743809)] get; }
    }

    [TypeIdentifier()]
    [ComImport()]
    [Guid("A18D9F65-415E-11D1-934D-0040333C91CC")]
    public interface IArrayOfFieldDescription
    {
        /// <summary>
        /// DispId 0 is the COM default-value member, so this indexer maps to the collection's
        /// default item accessor.
        /// </summary>
        IFieldDescription this[[In] int Index] { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        
        int Count { [DispId(1610743809)] get; }
    }

    [Guid("0AD45386-415E-11D1-934D-0040333C91CC")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IArrayOfFieldValue
    {
        IFieldValue this[[In] int Index] { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        
        int Count { [DispId(1610743809)] get; }
    }

    [Guid("0CB01C8E-415E-11D1-934D-0040333C91CC")]
    [TypeIdentifier()]
    [DefaultMember("Default")]
    [ComImport()]
    public interface ICaption
    {
        /// <summary>
        /// The caption text is reached through Name and then the v property of the returned
        /// IStringValue.
        /// </summary>
        IStringValue Name { [DispId(1610743809)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [TypeIdentifier()]
    [DefaultMember("Default")]
    [ComImport()]
    [Guid("B5789ECA-415E-11D1-934D-0040333C91CC")]
    public interface IFieldDescription
    {
        /// <summary>
        /// UnmanagedType.Struct on an object marshals the value as a VARIANT, so the getter's
        /// result needs a runtime type check before use.
        /// </summary>
        object SrcTables { [DispId(1610743811)] [return: MarshalAs(UnmanagedType.Struct)] get; [DispId(1610743811)] [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }
        
        /// <summary>
        /// Read and write share one DispId, and the count is a 64-bit long.
        /// </summary>
        long TotalCount { [DispId(1610743823)] get; [DispId(1610743823)] [param: In] set; }
    }

    [Guid("842D5906-415E-11D1-934D-0040333C91CC")]
    [DefaultMember("Default")]
    [TypeIdentifier()]
    [ComImport()]
    public interface IFieldValue
    {
        string Text { [DispId(1610743809)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1610743809)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport()]
    [DefaultMember("Default")]
    [TypeIdentifier()]
    [Guid("5F24AF02-415E-11D1-934D-0040333C91CC")]
    public interface IReturn1
    {
        /// <summary>
        /// ColumnNames also arrives as a VARIANT, while ColumnAttrs gives a collection that exposes
        /// only its Count.
        /// </summary>
        object ColumnNames { [DispId(1610743809)] [return: MarshalAs(UnmanagedType.Struct)] get; }
        
        IArrayOfFieldAttributes ColumnAttrs { [DispId(1610743810)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [Guid("73C8F177-415E-11D1-934D-0040333C91CC")]
    [DefaultMember("Default")]
    [ComImport()]
    [TypeIdentifier()]
    public interface ISheetProperties
    {
        string Name { [DispId(1610743812)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1610743812)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
        
        /// <summary>
        /// Name and SheetId are both readable and writable BSTR properties.
        /// </summary>
        string SheetId { [DispId(1610743828)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1610743828)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    [TypeIdentifier()]
    [DefaultMember("Default")]
    [Guid("02BFF156-415E-11D1-934D-0040333C91CC")]
    [ComImport()]
    public interface IStringValue
    {
        string v { [DispId(1610743809)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(1610743809)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// The enum has no Guid attribute. Its type equivalence rests on the scope and name given to
    /// TypeIdentifier.
    /// </summary>
    [TypeIdentifier("15b258e8-415e-11d1-934d-0040333c91cc", "QlikView.ObjectType")]
    public enum ObjectType
    {
        /// <summary>
        /// Zero is the enum's default value, so an uninitialized ObjectType reads as
        /// EQ_TYPE_UNKNOWN.
        /// </summary>
        EQ_TYPE_UNKNOWN = 0,
        EQ_TYPE_LISTBOX = 1,
        EQ_TYPE_MULTIBOX = 2,
        EQ_TYPE_STATISTICSBOX = 3,
        EQ_TYPE_TABLEBOX = 4,
        EQ_TYPE_BUTTON = 5,
        EQ_TYPE_TEXTAREA = 6,
        EQ_TYPE_CURRENTSELECTIONBOX = 7,
        EQ_TYPE_INPUTBOX = 8,
        EQ_TYPE_LINEARROW = 9,
        EQ_TYPE_PIVOTTABLE = 10,
        EQ_TYPE_STRAIGHTTABLEBOX = 11,
        EQ_TYPE_BARCHART = 12,
        EQ_TYPE_PIECHART = 13,
        EQ_TYPE_SCATTERCHART = 14,
        EQ_TYPE_LINECHART = 15,
        EQ_TYPE_COMBOCHART = 16,
        EQ_TYPE_CUSTOMOBJECT = 17,
        EQ_TYPE_BOOKMARKOBJECT = 18,
        EQ_TYPE_SLIDER_DERIVED = 19,
        EQ_TYPE_GRIDCHART = 20,
        EQ_TYPE_RADARCHART = 21,
        EQ_TYPE_GAUGECHART = 22,
        EQ_TYPE_CHART_DERIVED = 23,
        EQ_TYPE_SHEET = 24,
        EQ_TYPE_TABROW = 25,
        EQ_TYPE_DOCUMENT = 26,
        EQ_TYPE_BLOCKCHART = 27,
        EQ_TYPE_FUNNELCHART = 28,
        EQ_TYPE_INTERNAL_LAYOUT = 29,
        EQ_TYPE_INTER_SHEET_TRANSFER = 30,
        EQ_TYPE_SEARCHOBJECT = 31,
        EQ_TYPE_BOOKMARK = 32,
        EQ_TYPE_REPORT = 33,
        EQ_TYPE_SLIDER = 34,
        EQ_TYPE_CALENDAR = 35,
        EQ_TYPE_CONTAINER = 36,
        EQ_TYPE_MEKKOCHART = 37,
    }

    [Guid("787645B6-415E-11D1-934D-0040333C91CC")]
    [TypeIdentifier()]
    [ComImport()]
    public interface Sheet
    {
        [DispId(1610743816)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ISheetProperties GetProperties();
        [DispId(1610743832)]
        [return: MarshalAs(UnmanagedType.Interface)]
        SheetObject SheetObjects([In][MarshalAs(UnmanagedType.BStr)] string _NameOrNumber);
        [DispId(1610743866)]
        int NoOfSheetObjects();
    }

    [TypeIdentifier()]
    [Guid("F635DA63-415E-11D1-934D-0040333C91CC")]
    [ComImport()]
    public interface SheetObject
    {
        [DispId(1610743812)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetObjectId();
        /// <summary>
        /// Returns a short, while ObjectType is int-based, so any comparison between the two needs
        /// a conversion.
        /// </summary>
        [DispId(1610743814)]
        short GetObjectType();
        [DispId(1610743815)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ICaption GetCaption();
        /// <summary>
        /// _IncludeLabels selects whether labels are included in the returned text.
        /// </summary>
        [DispId(1610743840)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetTableAsText([In] bool _IncludeLabels);
        /// <summary>
        /// Gives column names and column attributes through the IReturn1 interface.
        /// </summary>
        [DispId(1610743844)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IReturn1 DbGetTableInfo();
    }
}
