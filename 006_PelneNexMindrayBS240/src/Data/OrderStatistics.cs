/*
 * Plain holder of order counts: a total plus one count each for new, sent, acked and error orders.
 */
namespace PelneNex.MindrayBS240.Data
{
    public class OrderStatistics
    {
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
