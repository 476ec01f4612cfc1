/*
 * Pairs an integer id with a name for one item.
 */
namespace Ged.WindowsService
{
    public class ItemInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
