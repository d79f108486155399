/*
 * Pairs an integer key with the text a combo box shows for it.
 */
namespace PowerPhone.Helper
{
    public class ComboBoxItem
    {
        public int Key { get; set; }
        public string DisplayedText { get; set; }
    }
}
