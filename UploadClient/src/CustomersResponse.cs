/*
 * Pairs a set of customers with a last-update string.
 */
namespace Valdavik {
    public class CustomersResponse {
        public string LastUpdate { get; set; }
        public Customers Customers { get; set; }
    }
}
