// Stand-in for TALDEZA.Common.ObservableCollectionWatcher of the maker's shared library (not available here).
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TALDEZA.Common
{
    /// <summary>
    /// Reports changes of a collection and of the properties of the items it holds.
    /// </summary>
    public class ObservableCollectionWatcher<T> where T : INotifyPropertyChanged
    {
        public delegate void ItemChangedHandler(object sender, object item, string property);

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event ItemChangedHandler ItemChanged;

        private ObservableCollection<T> _Collection;

        /// <summary>
        /// Setting hooks the collection and each of its items and unhooks the previous collection;
        /// null only unhooks.
        /// </summary>
        public ObservableCollection<T> Collection
        {
            get { return _Collection; }
            set
            {
                if (_Collection != null)
                {
                    _Collection.CollectionChanged -= _Collection_CollectionChanged;
                    foreach (var item in _Collection)
                        item.PropertyChanged -= Item_PropertyChanged;
                }
                _Collection = value;
                if (_Collection != null)
                {
                    _Collection.CollectionChanged += _Collection_CollectionChanged;
                    foreach (var item in _Collection)
                        item.PropertyChanged += Item_PropertyChanged;
                }
            }
        }

        private void _Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (T item in e.OldItems)
                    item.PropertyChanged -= Item_PropertyChanged;
            }
            if (e.NewItems != null)
            {
                foreach (T item in e.NewItems)
                    item.PropertyChanged += Item_PropertyChanged;
            }
            CollectionChanged?.Invoke(this, e);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ItemChanged?.Invoke(this, sender, e.PropertyName);
        }
    }
}
