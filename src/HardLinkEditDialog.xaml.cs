using System.Windows;

namespace TALDEZA.LanteTro
{
    /// <summary>
    ///     Interaction logic for HardLinkEditDialog.xaml: edits the HardLink in DataContext.
    /// </summary>
    public partial class HardLinkEditDialog
    {
        public HardLinkEditDialog()
        {
            InitializeComponent();
        }

        private void _OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
