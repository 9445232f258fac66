/*
 * Holds two string properties, TLA_Number and FCO_Number, with no behavior.
 */
namespace Supporting_Content_Publisher
{
    public class FCOItem
    {
        public string TLA_Number { get; set; }
        public string FCO_Number { get; set; }
    }
}
