/*
 * Code-behind for a WPF list that shows, edits and persists the links in HardLinkManager.Links. A
 * five-second DispatcherTimer marks each link valid when its address belongs to a currently
 * discovered Core service. Save is called whenever the watcher reports a collection or item
 * change, so the buttons and dialogs change only the collection. Unloaded detaches the watcher and
 * stops the timer; Loaded rebinds the list and restores both.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace TALDEZA.LanteTro
{
    /// <summary>
    ///     Interaction logic for HardLinkList.xaml
    /// </summary>
    public partial class HardLinkList
    {
        /// <summary>
        /// Ticks on the UI dispatcher thread, so the handler can set IsValid on bound items without
        /// marshalling.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _Timer = new System.Windows.Threading.DispatcherTimer();
        private readonly Common.ObservableCollectionWatcher<HardLink> _Watcher = new Common.ObservableCollectionWatcher<HardLink>();

        public HardLinkList()
        {
            InitializeComponent();

            // LOAD at instantiation
            HardLinkManager.Load();
            // Validity is refreshed every five seconds, and once right away below, so the flags
            // are current before the first tick.
            _Timer.Interval = TimeSpan.FromSeconds(5);
            _Timer.Tick += _Timer_Tick;
            _Timer.Start();

            // Trigger a call to _Timer_Tick to update the validity right away.
            _Timer_Tick(null, null);

            _Watcher.CollectionChanged += _Watcher_CollectionChanged;
            _Watcher.ItemChanged += _Watcher_ItemChanged;
            _Watcher.Collection = HardLinkManager.Links;

            // Loaded below undoes this, so the control can be unloaded and loaded again.
            Unloaded += (s, e) => { _Watcher.Collection = null; _Timer.Stop(); };
            Loaded += HardLinkList_Loaded;
        }

        private void HardLinkList_Loaded(object sender, RoutedEventArgs e)
        {
            _TheList.ItemsSource = HardLinkManager.Links;
            _Watcher.Collection = HardLinkManager.Links;
            _Timer.Start();
        }

        private void _Watcher_ItemChanged(object sender, object item, string property)
        {
            // SAVE
            HardLinkManager.Save();
        }

        private void _Watcher_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // SAVE
            HardLinkManager.Save();
        }

        private void _Timer_Tick(object sender, EventArgs e)
        {
            // Collects every IP of every discovered Core service into a set, so each link check
            // below is a single lookup. A link whose address no Core service reports is marked
            // invalid.
            var currentIps = new HashSet<string>();

            foreach (var srv in ServiceBrowser.Singleton.CurrentServices.Where(srv => srv.DeviceType == DeviceType.Core))
            {
                foreach (var srvIpAddress in srv.Ips)
                {
                    currentIps.Add(srvIpAddress);
                }
            }

            foreach (var hl in HardLinkManager.Links)
            {
                hl.IsValid = currentIps.Contains(hl.IpAddress);
            }
        }

        private void _AddButton_Click(object sender, RoutedEventArgs e)
        {
            var hl = new HardLink
            {
                IpAddress = "0.0.0.0",
                IsEnabled = true,
            };
            // The new link is added only when the dialog returns true; cancelling discards it
            // without touching the collection.
            if (new HardLinkEditDialog
            {
                DataContext = hl,
                Owner = Window.GetWindow(this),
            }.ShowDialog() == true)
            {
                HardLinkManager.Links.Add(hl);
            }
        }

        private void _RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // ToArray snapshots the selection first, because removing items from the bound
            // collection changes SelectedItems during the loop.
            foreach (var hl in _TheList.SelectedItems.OfType<HardLink>().ToArray())
            {
                HardLinkManager.Links.Remove(hl);
            }
        }

        private void ListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _RemoveButton.IsEnabled = _TheList.SelectedItem != null;
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click opens the editor. It edits the clicked link object in place and
            // does not look at the dialog result.
            if (e.ClickCount == 2)
            {
                var hl = (sender as FrameworkElement).DataContext as HardLink;
                if (hl != null)
                {
                    new HardLinkEditDialog
                    {
                        DataContext = hl,
                        Owner = Window.GetWindow(this),
                    }.ShowDialog();
                }
            }
        }

        private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SAVE
            HardLinkManager.Save();
        }
    }
}
