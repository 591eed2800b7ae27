/*
 * Deal name and date as strings, both starting empty rather than null.
 */
namespace DrateDor {
    public class TDeal {
        public string Name { get; set; } = "";
        public string Date { get; set; } = "";
    }
}
