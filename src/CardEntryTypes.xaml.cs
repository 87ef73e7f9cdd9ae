/*
 * A dialog that collects card entry types from two check boxes; after it closes, callers check
 * getOK to see whether OK was pressed, then read getCardEntryTypes. The OK handler counts the
 * checked boxes, sizes the array to that count and fills it in a fixed order.
 */
namespace CWSApp {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using CWSWrapper;


    /// <summary>
    /// Interaction logic for CardEntryTypes.xaml
    /// </summary>
    public partial class CardEntryTypes : Window {

        /// <summary>
        /// Stays null until OK is clicked.
        /// </summary>
        private String[] entryTypes;
        private bool ok = false;

        public CardEntryTypes() {
            InitializeComponent();
        }

        public String[] getCardEntryTypes() {
            return entryTypes;
        }

        public bool getOK() {
            return ok;
        }

        /// <summary>
        /// An indeterminate (null) state counts as unchecked.
        /// </summary>
        private bool isChecked(bool? check) {
            if (check.HasValue && check.Value) {
                return true;
            }
            return false;
        }


        private void b_OK_Click(object sender, RoutedEventArgs e) {
            ok = true;
            int ec = 0;
            if (isChecked(Manual.IsChecked)) {
                ec++;
            }
            if (isChecked(MagSwipe.IsChecked)) {
                ec++;
            }

            // The array is filled manual first, then swipe; with both checked, ec is 2 and the
            // result is [MANUALLY_ENTERED, MAGNETIC_STRIPE_SWIPE].
            if (0 < ec) {
                int entriesCount = 0;
                entryTypes = new String[ec];
                if (isChecked(Manual.IsChecked)) {
                    entryTypes[entriesCount++] = CardEntryType.MANUALLY_ENTERED;
                }
                if (isChecked(MagSwipe.IsChecked)) {
                    entryTypes[entriesCount++] = CardEntryType.MAGNETIC_STRIPE_SWIPE;
                }
            } else {
                // With nothing checked, swipe is used, so the array is never empty after OK.
                entryTypes = new String[1];
                entryTypes[0] = CardEntryType.MAGNETIC_STRIPE_SWIPE;
            }

            closeDlg();
        }

        private void b_Cancel_Click(object sender, RoutedEventArgs e) {
            closeDlg();
        }

        private void closeDlg() {
            // OK and Cancel both set this to true, so only ok tells them apart.
            DialogResult = true;
            Close();
        }

        private void Manual_Checked(object sender, RoutedEventArgs e) {

        }

        private void MagSwipe_Checked(object sender, RoutedEventArgs e) {

        }
    }
}
