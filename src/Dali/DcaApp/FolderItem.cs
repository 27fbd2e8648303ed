using System.Collections;
using System.ComponentModel;

namespace Dali.DcaApp
{
    /// <summary>
    /// A named folder of a tree view that holds a collection of items.
    /// </summary>
    public class FolderItem : INotifyPropertyChanged
    {
        private IEnumerable mItems;

        public FolderItem(string theName, IEnumerable theItems)
        {
            Name = theName;
            mItems = theItems;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }

        public IEnumerable Items
        {
            get { return mItems; }
        }

        /// <summary>
        /// Shows another collection in this folder.
        /// </summary>
        public void ReplaceItems(IEnumerable theItems)
        {
            mItems = theItems;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Items)));
        }
    }
}
