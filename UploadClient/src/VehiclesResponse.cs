namespace Valdavik {
    // Used by External, PmsNezzle
    public class VehiclesResponse {
        /// <summary>
        /// Kept as a string, as in CustomersResponse, not parsed into a DateTime.
        /// </summary>
        public string LastUpdate { get; set; }
        public Vehicle[] Vehicles { get; set; }
    }
}
