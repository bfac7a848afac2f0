// Stands in for the parts of the dashboard OCX's type library (Interop.QlikOCXLib) that
// 004_QlikOCXLib names but does not hold. QlikOCXClass is never created, so these stay empty.
namespace QlikOCXLib
{
    public interface QlikOCX { }

    public interface _DQlikOCXEvents_Event { }

    public interface ICellDataAccessor { }
}

namespace QlikView
{
    public interface IArrayOfArrayOfRCCell { }
}
