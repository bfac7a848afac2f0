using System;
using System.Collections;
using System.IO;

namespace DatasetCompare
{
    /// <summary>
    /// Summary description for FileComparer: an Comparer class for sorting all ListView and ListBox items.
    /// How to use this class:
    /// In your ListBox or ListView events:
    /// private void lstPlugIns_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
    /// {
    ///    ListView lv = (ListView)sender;
    ///    lv.ListViewItemSorter = new FileComparer(); // Will sort by Name
    ///    lstPlugIns.Sort();
    /// }
    /// </summary>
    public class FileComparer : IComparer
    {
        public enum CompareBy { Name, LastWriteTime, CreationTime, LastAccessTime, FileSize };
        private int _CompareBy;

        public FileComparer()
        {
        }

        public FileComparer(CompareBy compareBy)
        {
            _CompareBy = (int)compareBy;
        }

        /// <summary>
        /// The parameters are taken in reverse order, so every sort runs descending: newest first
        /// for dates, and Z to A for names.
        /// </summary>
        int IComparer.Compare(Object y, Object x)
        {
            int result = 0;
            // Items are read as directory paths. ToString is called on each item, so every item
            // must be non-null.
            DirectoryInfo fileX = new DirectoryInfo(x.ToString());
            DirectoryInfo fileY = new DirectoryInfo(y.ToString());

            // FileSize has no case of its own and falls through to the name comparison, as does
            // the default constructor, whose field value 0 is Name.
            switch (_CompareBy)
            {
                case (int)CompareBy.LastWriteTime:
                    result = DateTime.Compare(fileX.LastWriteTime, fileY.LastWriteTime);
                    break;
                case (int)CompareBy.CreationTime:
                    result = DateTime.Compare(fileX.CreationTime, fileY.CreationTime);
                    break;
                case (int)CompareBy.LastAccessTime:
                    result = DateTime.Compare(fileX.LastAccessTime, fileY.LastAccessTime);
                    break;
                default:
                    {
                        CaseInsensitiveComparer c = new CaseInsensitiveComparer();
                        result = c.Compare(fileX.Name, fileY.Name);
                        return result;
                    }
            }

            return result ;
        }
    }
}
