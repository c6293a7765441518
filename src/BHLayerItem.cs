/*
 * One layer offered in the selection dialog, with its checked state.
 */
namespace Beehive
{
    public class BHLayerItem
    {
        public string Name { get; set; }
        public bool IsChecked { get; set; }
    }
}
