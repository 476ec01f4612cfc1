/*
 * Holds three lists of id-and-name items: users, cupboards and types.
 */
using System.Collections.Generic;

namespace Ged.WindowsService
{
    public class AccountInfo
    {
        public IList<ItemInfo> Users { get; set; }
        public IList<ItemInfo> Cupboards { get; set; }
        public IList<ItemInfo> Types { get; set; }
    }
}
